namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Marks an item that an IRemedyConsumer can take: a gateway remedy, a message of the day or
    /// a password warning. Each remedy handler picks the types it knows by their class.
    /// </summary>
    public interface IConsumable
    {
    }
}
