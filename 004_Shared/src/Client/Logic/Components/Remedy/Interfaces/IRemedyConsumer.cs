namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Takes remedies and notices from the control channels and the controller, and turns them
    /// into prompts for the user.
    /// </summary>
    public interface IRemedyConsumer
    {
        void Consume(IConsumable consumable);
    }
}
