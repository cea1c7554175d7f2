using System;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Group of threads
    /// </summary>
    public interface IGroup
    {
        /// <summary>
        /// Gets or sets the group key.
        /// </summary>
        /// <value>
        /// The group key.
        /// </value>
        string Key { get; set; }

        /// <summary>
        /// Gets or sets the group name.
        /// </summary>
        /// <value>
        /// The group name.
        /// </value>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the group description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the group author object.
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
    }
}
