namespace Telerik.Lanverel.Services.Events
{
    /// <summary>
    /// Marker interface indicating classes are Lanverel events.
    /// </summary>
    /// <remarks>
    /// Concrete classes implementing this interface should add additional 
    /// properties to describe the state of the event.  This allows implementations
    /// of <see cref="IEventService"/> to write out event data to various media
    /// without knowledge about what actually happened.  For example, a file-based
    /// event service may dump the event's public properties in XML and log it to
    /// a file.
    /// </remarks>
    public interface IEvent
    {
        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        string Origin { get; set; }
    }
}
