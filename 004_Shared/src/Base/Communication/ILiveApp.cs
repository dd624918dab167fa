namespace Shared.Base.Communication
{
    /// <summary>
    /// What the UI logic sends its model through: every connected UI gets each saved model.
    /// </summary>
    public interface ILiveApp
    {
        void Save(object data);
    }
}
