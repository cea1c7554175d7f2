namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will be raised before a comment is created.
    /// </summary>
    public interface ICommentCreatingEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
    }
}
