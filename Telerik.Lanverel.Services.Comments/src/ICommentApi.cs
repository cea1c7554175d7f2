using System;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a Single Comment
    /// </summary>
    public interface ICommentApi : IComment
    {
        /// <summary>
        /// Gets the comment identifier.
        /// </summary>
        /// <value>
        /// The comment identifier.
        /// </value>
        Guid Id { get; }
    }
}
