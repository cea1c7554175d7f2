namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// Indicates what page visits will be logged
    /// </summary>
    public enum PageVisitLogMode
    {
        /// <summary>
        /// Log all page visits
        /// </summary>
        All,
        /// <summary>
        /// Do not log page visits
        /// </summary>
        None,
        /// <summary>
        /// Log page visits of pages that are personalization targets
        /// </summary>
        PersonalizationTargets
    }
}
