namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event that will raised before a comment is updated.
    /// </summary>
    public interface ICommentUpdatingEvent : ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
        /// <summary>
        /// Gets the original comment.
        /// </summary>
        /// <value>
        /// The original item.
        /// </value>
        IComment OriginalItem { get; }
    }
}
