namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentCreatingEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingCreatingEvent : ICommentCreatingEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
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
