using System;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents a single comment.
    /// </summary>
    public interface IComment
    {
        /// <summary>
        /// Gets the comment identifier.
        /// </summary>
        /// <value>
        /// The comment identifier.
        /// </value>
        string Key { get; set; }

        /// <summary>
        /// Gets or sets the comment message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        string Message { get; set; }

        /// <summary>
        /// Gets or sets the comment status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        /// <remarks>
        /// The status should be one of: <see cref="StatusConstants"/>
        /// </remarks>
        string Status { get; set; }

        /// <summary>
        /// Gets or sets the comment thread identifier.
        /// </summary>
        /// <value>
        /// The thread identifier.
        /// </value>
        string ThreadKey { get; set; }

        /// <summary>
        /// Gets or sets the comment author IP address.
        /// </summary>
        /// <value>
        /// The author IP address.
        /// </value>
        string AuthorIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the comment author object.
        /// </summary>
        /// <value>
        /// The author object.
        /// </value>
        IAuthor Author { get; set; }

        /// <summary>
        /// Gets or sets the date created.
        /// </summary>
        /// <value>
        /// The date created.
        /// </value>
        DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the custom data.
        /// </summary>
        /// <value>
        /// The custom data.
        /// </value>
        string CustomData { get; set; }

        /// <summary>
        /// Gets or sets the date last modified.
        /// </summary>
        /// <value>
        /// The last modified.
        /// </value>
        DateTime LastModified { get; set; }

        /// <summary>
        /// Gets or sets who last modified the item.
        /// </summary>
        /// <value>
        /// The <see cref="IAuthor"/> object who last modified the item. This could be null.
        /// </value>
        IAuthor LastModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the rating.
        /// </summary>
        /// <value>
        /// The rating.
        /// </value>
        Nullable<decimal> Rating { get; set; }
    }
}
