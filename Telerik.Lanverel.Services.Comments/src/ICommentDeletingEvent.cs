namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will be raised before a comment is deleted.
    /// </summary>
    public interface ICommentDeletingEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
    }
}
