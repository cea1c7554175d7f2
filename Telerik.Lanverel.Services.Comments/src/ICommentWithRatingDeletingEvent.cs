namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentDeletingEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingDeletingEvent : ICommentDeletingEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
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
