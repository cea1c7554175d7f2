using System.Collections.Generic;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Filter for comments
    /// </summary>
    /// <seealso cref="Telerik.Lanverel.Services.Comments.CompositeFilter" />
    public class CommentFilter : CompositeFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommentFilter"/>.
        /// </summary>
        public CommentFilter()
        {
            // Every list starts empty so callers can add values at once without a null check; all
            // but Behavior have private setters, so the instance created here is the one callers
            // fill.
            Status = new List<string>();
            Language = new List<string>();
            ThreadType = new List<string>();
            // Behavior alone has a public setter, so unlike the other lists it can be replaced,
            // including with null.
            Behavior = new List<string>();
            AuthorKey = new List<string>();
            AuthorIpAddress = new List<string>();
            CommentKey = new List<string>();
            ThreadKey = new List<string>();
            GroupKey = new List<string>();
            // Null is the default for a nullable bool anyway; this line makes explicit that
            // HasRating starts unset rather than true or false.
            HasRating = null;
        }

        /// <summary>
        /// Gets or sets the comment status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public List<string> Status { get; private set; }

        /// <summary>
        /// Gets or sets the comment's thread language.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public List<string> Language { get; private set; }

        /// <summary>
        /// Gets or sets the comment's thread type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public List<string> ThreadType { get; private set; }

        /// <summary>
        /// Gets or sets the behavior.
        /// </summary>
        /// <value>
        /// The behavior.
        /// </value>
        public List<string> Behavior { get; set; }

        /// <summary>
        /// Gets or sets the author key.
        /// </summary>
        /// <value>
        /// The author key.
        /// </value>
        public List<string> AuthorKey { get; private set; }

        /// <summary>
        /// Gets or sets the author IP address.
        /// </summary>
        /// <value>
        /// The author IP address.
        /// </value>
        public List<string> AuthorIpAddress { get; private set; }

        /// <summary>
        /// Gets or sets the comment key.
        /// </summary>
        /// <value>
        /// The comment key.
        /// </value>
        public List<string> CommentKey { get; private set; }

        /// <summary>
        /// Gets or sets the thread key.
        /// </summary>
        /// <value>
        /// The thread key.
        /// </value>
        public List<string> ThreadKey { get; private set; }

        /// <summary>
        /// Gets or sets the group key.
        /// </summary>
        /// <value>
        /// The group key.
        /// </value>
        public List<string> GroupKey { get; private set; }
        
        /// <summary>
        /// Gets or sets the comment's has rating status.
        /// </summary>
        /// <value>
        /// The has rating status.
        /// </value>
        public bool? HasRating { get; set; }
    }
}
