namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will be raised after a comment is deleted.
    /// </summary>
    public interface ICommentDeletedEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
    }
}
