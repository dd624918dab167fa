using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The tests that share the running stand-ins and the headless service. They run after the
    /// parallel collections and one at a time: the service owns the configurator's pipe
    /// (ConfiguratorTests expects nobody there) and the tun stand-in the pipe evsatixtun.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class StandInsCollection : ICollectionFixture<StandInsFixture>
    {
        public const string Name = "Stand-ins and headless service";
    }
}
