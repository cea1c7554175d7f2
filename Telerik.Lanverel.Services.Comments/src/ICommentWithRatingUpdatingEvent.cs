namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentUpdatingEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingUpdatingEvent : ICommentUpdatingEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
        /// <summary>
        /// Gets the original thread.
        /// </summary>
        /// <value>
        /// The original thread.
        /// </value>
        IThread OriginalThread { get; }
    }
}
