namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents an event for <see cref="IThread"/>
    /// </summary>
    public interface IThreadEvents : Telerik.Lanverel.Services.Events.IEvent
    {
        /// <summary>
        /// Gets the item that is part of the event.
        /// </summary>
        /// <value>
        /// The item.
        /// </value>
        /// <remarks>
        /// Depending on the event type the item could be the original item or the item with all new changes.
        /// </remarks>
        IThread Item { get; }
    }
}
