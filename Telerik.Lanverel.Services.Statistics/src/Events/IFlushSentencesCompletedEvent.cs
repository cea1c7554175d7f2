using Telerik.Lanverel.Services.Events;

namespace Telerik.Lanverel.Services.Statistics.Events
{
    /// <summary>
    /// Represents a class that is used to compose a payload for FlushSentencesCompleted event.
    /// </summary>
    public interface IFlushSentencesCompletedEvent : IEvent
    {
        /// <summary>
        /// Gets the statistics sentences items.
        /// </summary>
        ISentence[] Items { get; }
    }
}
