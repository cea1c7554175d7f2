namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a <see cref="ICommentCreatedEvent"/> with thread data
    /// </summary>
    public interface ICommentWithRatingCreatedEvent : ICommentCreatedEvent, ICommentEvent, Telerik.Lanverel.Services.Events.IEvent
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
