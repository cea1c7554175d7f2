using System;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// This interface contains result of segment query.
    /// </summary>
    public interface ISegment
    {
        /// <summary>
        /// Gets the segment id.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the segment name
        /// </summary>
        string Name { get; set; }
    }
}
