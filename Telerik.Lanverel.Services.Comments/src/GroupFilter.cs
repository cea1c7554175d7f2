using System.Collections.Generic;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Filter for groups
    /// </summary>
    /// <seealso cref="Telerik.Lanverel.Services.Comments.CompositeFilter" />
    public class GroupFilter : CompositeFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupFilter"/> .
        /// </summary>
        public GroupFilter()
        {
            // Both lists start empty and cannot be replaced from outside, so callers add keys to
            // them and can rely on them being non-null.
            GroupKey = new List<string>();
            // AuthorKey follows the same rule as GroupKey: it is filled in place and is never null
            // on a new filter.
            AuthorKey = new List<string>();
        }

        /// <summary>
        /// Gets the group key.
        /// </summary>
        /// <value>
        /// The group key.
        /// </value>
        public List<string> GroupKey { get; private set; }

        /// <summary>
        /// Gets the author key.
        /// </summary>
        /// <value>
        /// The author key.
        /// </value>
        public List<string> AuthorKey { get; private set; }
    }
}
