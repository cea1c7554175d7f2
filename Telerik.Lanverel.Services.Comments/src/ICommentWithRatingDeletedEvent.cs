namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentDeletedEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingDeletedEvent : ICommentDeletedEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
    {
        /// <summary>
        /// Gets the thread.
        /// </summary>
        /// <value>
        /// The thread.
        /// </value>
        IThread Thread { get; }
    }
}
