namespace Telerik.Lanverel.Services.Comments.Notifications
{
    /// <summary>
    /// Provides methods for interaction with the notification service
    /// </summary>
    public interface ICommentNotificationsStrategy
    {
        /// <summary>
        /// Subscribes to notifications for new comments within the specified context.
        /// </summary>
        /// <param name="subscriptionData">The subsctiption data.</param>
        void Subscribe(SubscriptionData subscriptionData);

        /// <summary>
        /// Unsubscribes from notifications for new comments within the specified context.
        /// </summary>
        /// <param name="subscriptionData">The subscription data.</param>
        void Unsubscribe(SubscriptionData subscriptionData);

        /// <summary>
        /// Gets a boolean value that indicates whether the subscriber is subscribed for notifications within the context specified.
        /// </summary>
        /// <param name="subscriptionData">The subscription data.</param>
        bool IsSubscribed(SubscriptionData subscriptionData);

        /// <summary>
        /// Handles the notification event and creates and sends a notification.
        /// </summary>
        /// <param name="event">The event.</param>
        void HandleEvent(ICommentEvent @event);
    }
}
