using System;

namespace Telerik.Lanverel.Services.Comments
{
    /// <summary>
    /// A thread of comments
    /// </summary>
    public interface IThread
    {
        /// <summary>
        /// Gets the thread key.
        /// </summary>
        /// <value>
        /// The thread key.
        /// </value>
        string Key { get; set; }

        /// <summary>
        /// Gets or sets the thread type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        string Type { get; set; }


        /// <summary>
        /// Gets or sets the thread behavior.
        /// </summary>
        /// <value>
        /// The behavior.
        /// </value>
        string Behavior { get; set; }

        /// <summary>
        /// Gets or sets the thread title.
        /// </summary>
        /// <value>
        /// The thread title.
        /// </value>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets the thread language.
        /// </summary>
        /// <value>
        /// The thread language.
        /// </value>
        /// <remarks>
        /// If this property is passed and a language thread already exist than operation is inneffective. 
        /// In case of single thread language the property is filled from the culture information in current request.
        /// </remarks>
        string Language { get; set; }

        /// <summary>
        /// Gets or sets the number of comments in the thread.
        /// </summary>
        /// <value>
        /// The comments count.
        /// </value>
        int CommentsCount { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this thread is closed for comments.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is closed; otherwise, <c>false</c>.
        /// </value>
        bool IsClosed { get; set; }

        /// <summary>
        /// Gets or sets the group key.
        /// </summary>
        /// <value>
        /// The group key.
        /// </value>
        string GroupKey { get; set; }

        /// <summary>
        /// Gets or sets the thread data source.
        /// </summary>
        /// <value>
        /// The thread data source.
        /// </value>
        string DataSource { get; set; }

        /// <summary>
        /// Gets or sets the thread author object.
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
        /// Gets or sets the average rating.
        /// </summary>
        /// <value>
        /// The average rating.
        /// </value>
        Nullable<decimal> AverageRating { get; set; }
    }
}
