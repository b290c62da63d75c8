namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Something the user-action handlers consume and turn into a user action.
    /// </summary>
    public interface IConsumable
    {
    }
}
