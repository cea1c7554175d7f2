namespace Telerik.Lanverel.Services.Events
{
    /// <summary>
    /// Represents the base for all Lanverel events
    /// </summary>
    public class EventBase : IEvent
    {
        /// <summary>
        /// Gets or sets the origin of the event.
        /// </summary>
        /// <value>The application.</value>
        public string Origin { get; set; }
    }
}
