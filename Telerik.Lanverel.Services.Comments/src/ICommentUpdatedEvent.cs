namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will be raised after a comment is updated.
    /// </summary>
    public interface ICommentUpdatedEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
    }
}
