namespace Telerik.Lanverel.Services.Events
{
    /// <summary>
    /// A generic interface for event publishing and notification.
    /// </summary>
    public interface IEventService
    {
        /// <summary>
        /// Raises the specified Lanverel event and notifies all listeners.
        /// </summary>
        /// <param name="event">The lanverel event.</param>
        /// <param name="throwExceptions">Specifies whether exceptions should be thrown if any of the listeners has failed.</param>
        void Raise(IEvent @event, bool throwExceptions);

        /// <summary>
        /// Subscribes the specified handler to receive event notifications.
        /// </summary>
        /// <param name="handler">The handler.</param>
        void Subscribe<TEvent>(LanverelEventHandler<TEvent> handler) 
            where TEvent : Services.Events.IEvent;

        /// <summary>
        /// Unsubscribes the specified handler.
        /// </summary>
        /// <param name="handler">The handler to remove from the list of subscribers.</param>
        void Unsubscribe<TEvent>(LanverelEventHandler<TEvent> handler)
            where TEvent : Services.Events.IEvent;
    }
}
