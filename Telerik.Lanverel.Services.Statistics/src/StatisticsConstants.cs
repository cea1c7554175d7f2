namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// Contains the constants used by the statistics module
    /// </summary>
    public static class StatisticsConstants
    {
        /// <summary>
        /// Name of cookie used to keep the tracking id for the client
        /// </summary>
        public const string TrackingCookieName = "sf-trckngckie";

        /// <summary>
        /// Contains common verbs for sentences
        /// </summary>
        public static class CommonVerbs
        {
            /// <summary>
            /// Used for sentences that describe a person having visited a page
            /// </summary>
            public const string HasVisited = "HasVisited";
            /// <summary>
            /// Used for sentences that describe a person having bought from a department
            /// </summary>
            public const string HasBoughtFromDepartment = "HasBoughtFromDepartment";
            /// <summary>
            /// Used for sentences that describe a person having bought a product tagged by a certain keyword
            /// </summary>
            public const string HasBoughtProductTaggedBy = "HasBoughtProductTaggedBy";
        }

        /// <summary>
        /// Corresponds to the common content relation types
        /// </summary>
        public static class ContentRelationTypes
        {
            /// <summary>
            /// The only predefined relation type. Other RelationType values are free-form strings.
            /// </summary>
            public const string Contains = "Contains";
        }
    }
}
