using Telerik.Lanverel.Services.Events;

namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// Represents a class that is used to compose the payload of the OnReconcileExecuted event.
    /// </summary>
    public interface IOnReconcileExecutedEvent : IEvent
    {
        /// <summary>
        /// Both ids are strings, not Guids, so they compare as text.
        /// </summary>
        string UserId { get; }
        string TrackingId { get; }

    }
}
