using System.Collections.Generic;
using Telerik.Lanverel.Services.Comments.Notifications;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Comment Service
    /// </summary>
    public interface ICommentService
    {
        #region Comments

        /// <summary>
        /// Creates a new comment.
        /// </summary>
        /// <param name="comment">The <see cref="IComment"/> object.</param>
        IComment CreateComment(IComment comment);

        /// <summary>
        /// Creates a collection of new comments.
        /// </summary>
        /// <param name="comments">A collection of <see cref="IComment"/> objects.</param>
        IEnumerable<IComment> CreateComments(IEnumerable<IComment> comments);

        /// <summary>
        /// Gets the comment.
        /// </summary>
        /// <param name="commentKey">The comment key.</param>
        IComment GetComment(string commentKey);

        /// <summary>
        /// Gets all comments in a thread.
        /// </summary>
        /// <param name="threadKey">The thread key.</param>
        IEnumerable<IComment> GetComments(string threadKey);

        /// <summary>
        /// Gets all comments that match the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="CommentFilter"/>.</param>
        IEnumerable<IComment> GetComments(CommentFilter filter);

        /// <summary>
        /// Gets all comments that match the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="CommentFilter"/>.</param>
        /// <param name="totalCount">The total count.</param>
        IEnumerable<IComment> GetComments(CommentFilter filter, out int totalCount);

        /// <summary>
        /// Updates the comment.
        /// </summary>
        /// <param name="comment">The modified <see cref="IComment"/> object.</param>
        /// <returns></returns>
        IComment UpdateComment(IComment comment);

        /// <summary>
        /// Updates the comments.
        /// </summary>
        /// <param name="comments">The modified <see cref="IComment"/> objects.</param>
        IEnumerable<IComment> UpdateComments(IEnumerable<IComment> comments);

        /// <summary>
        /// Deletes the comment.
        /// </summary>
        /// <param name="commentKey">The comment key for the comment to delete.</param>
        void DeleteComment(string commentKey);

        /// <summary>
        /// Deletes the comments.
        /// </summary>
        /// <param name="commentKeys">The comment keys for the comments to delete.</param>
        void DeleteComments(IEnumerable<string> commentKeys);

        #endregion

        #region Threads

        /// <summary>
        /// Creates a thread.
        /// </summary>
        /// <param name="thread">The <see cref="IThread"/> object.</param>
        IThread CreateThread(IThread thread);

        /// <summary>
        /// Gets a thread.
        /// </summary>
        /// <param name="threadKey">The thread key.</param>
        IThread GetThread(string threadKey);

        /// <summary>
        /// Gets a collection of threads by group key.
        /// </summary>
        /// <param name="groupKey">The group key.</param>
        IEnumerable<IThread> GetThreads(string groupKey);

        /// <summary>
        /// Gets a collection of threads by the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="ThreadFilter"/>.</param>
        IEnumerable<IThread> GetThreads(ThreadFilter filter);

        /// <summary>
        /// Gets a collection of threads by the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="ThreadFilter"/>.</param>
        /// <param name="totalCount">The total count.</param>
        IEnumerable<IThread> GetThreads(ThreadFilter filter, out int totalCount);

        /// <summary>
        /// Updates the thread.
        /// </summary>
        /// <param name="thread">A modified <see cref="IThread"/> object.</param>
        IThread UpdateThread(IThread thread);

        /// <summary>
        /// Deletes the thread.
        /// </summary>
        /// <param name="threadKey">The thread key for the thread to delete.</param>
        void DeleteThread(string threadKey);

        #endregion

        #region Groups

        /// <summary>
        /// Creates a group.
        /// </summary>
        /// <param name="group">The <see cref="IGroup"/> object.</param>
        IGroup CreateGroup(IGroup group);

        /// <summary>
        /// Gets a group.
        /// </summary>
        /// <param name="groupKey">The group key.</param>
        IGroup GetGroup(string groupKey);

        /// <summary>
        /// Gets a collection of groups by the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="GroupFilter"/>.</param>
        IEnumerable<IGroup> GetGroups(GroupFilter filter);

        /// <summary>
        /// Gets a collection of groups by the specified filter.
        /// </summary>
        /// <param name="filter">The <see cref="GroupFilter"/>.</param>
        /// <param name="totalCount">The total count.</param>
        IEnumerable<IGroup> GetGroups(GroupFilter filter, out int totalCount);

        /// <summary>
        /// Deletes the group.
        /// </summary>
        /// <param name="groupKey">The group key for the group to delete.</param>
        void DeleteGroup(string groupKey);

        #endregion

        #region Notifications

        /// <summary>
        /// Subscribes to notifications for new comments in a thread.
        /// </summary>
        /// <param name="subsctiptionData">The <see cref="SubscriptionData"/>.</param>
        void Subscribe(SubscriptionData subsctiptionData);

        /// <summary>
        /// Unsubscribes from notifications for new comments in a thread.
        /// </summary>
        /// <param name="subsctiptionData">The <see cref="SubscriptionData"/>.</param>
        void Unsubscribe(SubscriptionData subsctiptionData);

        /// <summary>
        /// Gets a boolean value that indicates whether the subscriber is subscribed for notifications within the thread specified
        /// </summary>
        /// <param name="subsctiptionData">The <see cref="SubscriptionData"/>.</param>
        bool IsSubscribed(SubscriptionData subsctiptionData);

        #endregion
    }
}
