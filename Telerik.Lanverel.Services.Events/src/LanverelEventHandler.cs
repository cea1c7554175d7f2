namespace Telerik.Lanverel.Services.Events
{
    /// <summary>
    /// Delegate representing an interest in receiving event notifications for Lanverel events.
    /// </summary>
    /// <param name="event">The lanverel event.</param>
    public delegate void LanverelEventHandler<in TEvent>(TEvent @event) where TEvent : Services.Events.IEvent;
}
