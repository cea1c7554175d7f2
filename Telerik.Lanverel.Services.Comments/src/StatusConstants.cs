namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Statues constants for comments
    /// </summary>
    public static class StatusConstants
    {
        /// <summary>
        /// The published status
        /// </summary>
        public const string Published = "Published";

        /// <summary>
        /// The waiting for approval status
        /// </summary>
        public const string WaitingForApproval = "WaitingForApproval";

        /// <summary>
        /// The spam status
        /// </summary>
        public const string Spam = "Spam";

        /// <summary>
        /// The hidden status
        /// </summary>
        public const string Hidden = "Hidden";
    }
}
