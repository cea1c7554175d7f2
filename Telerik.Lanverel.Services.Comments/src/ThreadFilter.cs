using System.Collections.Generic;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Filter for threads
    /// </summary>
    /// <seealso cref="Telerik.Lanverel.Services.Comments.CompositeFilter" />
    public class ThreadFilter : CompositeFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadFilter"/>.
        /// </summary>
        public ThreadFilter()
        {
            // All five lists start empty and have private setters, so callers fill these instances
            // in place and the lists are never null on a new filter.
            Language = new List<string>();
            ThreadType = new List<string>();
            ThreadKey = new List<string>();
            GroupKey = new List<string>();
            AuthorKey = new List<string>();
        }

        /// <summary>
        /// Gets or sets the thread language.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public List<string> Language { get; private set; }

        /// <summary>
        /// Gets or sets the thread type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public List<string> ThreadType { get; private set; }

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
        /// Gets or sets the author key.
        /// </summary>
        /// <value>
        /// The author key.
        /// </value>
        public List<string> AuthorKey { get; private set; }
    }
}
