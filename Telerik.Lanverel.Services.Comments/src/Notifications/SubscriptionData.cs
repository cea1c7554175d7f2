namespace Telerik.Lanverel.Services.Comments.Notifications
{
    /// <summary>
    /// Subscription DTO
    /// </summary>
    public class SubscriptionData
    {
        /// <summary>
        /// Gets or sets the key of the thread for which the subscriber will receive notifications.
        /// </summary>
        /// <value>
        /// The thread key.
        /// </value>
        public string ThreadKey { get; set; }

        /// <summary>
        /// Gets or sets the type of the thread for which the subscriber will receive notifications.
        /// </summary>
        /// <value>
        /// The thread type.
        /// </value>
        public string ThreadType { get; set; }

        /// <summary>
        /// Gets or sets the subscriber key.
        /// </summary>
        /// <value>
        /// The key of the subscriber.
        /// </value>
        public string SubscriberKey { get; set; }

        /// <summary>
        /// Gets or sets the subscriber email.
        /// </summary>
        /// <value>
        /// The email of the subscriber.
        /// </value>
        public string SubscriberEmail { get; set; }
    }
}
