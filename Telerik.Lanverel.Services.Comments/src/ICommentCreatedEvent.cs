namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will be raised after a comment is created.
    /// </summary>
    public interface ICommentCreatedEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
    }
}
