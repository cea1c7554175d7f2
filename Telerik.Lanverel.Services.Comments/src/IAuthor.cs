namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// Represents some specific author
    /// </summary>
    public interface IAuthor
    {
        /// <summary>
        /// Gets or sets the comment author identifier.
        /// </summary>
        /// <value>
        /// The author identifier.
        /// </value>
        string Key { get; set; }

        /// <summary>
        /// Gets or sets the author name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the author email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        string Email { get; set; }
    }
}
