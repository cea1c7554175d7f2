namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentUpdatedEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingUpdatedEvent : ICommentUpdatedEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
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
