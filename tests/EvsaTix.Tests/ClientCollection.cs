using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The tests of the per-user client. They run one at a time, with no other collection beside
    /// them: the client takes the tun pipe evsatixtun, the updater pipe and the SAML port.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ClientCollection : ICollectionFixture<ClientStandIns>
    {
        public const string Name = "Client and its stand-ins";
    }
}
