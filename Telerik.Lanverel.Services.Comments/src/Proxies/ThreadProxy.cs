/*
 * Holds thread data for the comment service and runs every string property through an
 * HtmlSanitizer in its setter, so reads return the sanitized text rather than what was assigned.
 * The culture constructor fills Language from the culture's name; the public constructor chains to
 * it and then sets title, type, author and group key through the same setters. Comment count, the
 * closed flag, author, dates and average rating are stored as given, with no sanitizing.
 */
using System;
using System.Globalization;
using Ganss.Xss;

namespace Telerik.Lanverel.Services.Comments.Proxies
{
    /// <summary>
    /// Proxy for <see cref="IThread"/>.
    /// </summary>
    public class ThreadProxy : IThread
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadProxy"/> class.
        /// </summary>
        protected internal ThreadProxy(CultureInfo culture)
        {
            // A null culture throws here; otherwise Language becomes the culture name, for example
            // "en-US" for that culture.
            this.Language = culture.Name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadProxy"/> class.
        /// </summary>
        /// <param name="title">The thread title.</param>
        /// <param name="type">The thread type.</param>
        /// <param name="groupKey">The group key.</param>
        /// <param name="author">The author.</param>
        /// <param name="culture">The thread culture.</param>
        public ThreadProxy(string title, string type, string groupKey, IAuthor author, CultureInfo culture)
            : this(culture)
        {
            // Runs after the chained constructor, so Language is already set; the author is kept
            // as the passed reference, neither copied nor sanitized.
            this.Title = title;
            this.Type = type;
            this.Author = author;
            this.GroupKey = groupKey;
        }

        /// <inheritDoc />
        public string Key
        {
            get
            {
                return this.key;
            }
            set
            {
                // Because the value is sanitized on set, the stored key can differ from the
                // caller's string when that string holds markup.
                this.key = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Behavior
        {
            get
            {
                return this.behavior;
            }
            set
            {
                this.behavior = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public int CommentsCount { get; set; }

        /// <inheritDoc />
        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Language
        {
            get
            {
                return this.language;
            }
            set
            {
                // Assigning Language after construction replaces the value taken from the culture.
                this.language = this.htmlSanitizer.Sanitize(value);
            }
        }


        /// <inheritDoc />
        public bool IsClosed { get; set; }

        /// <inheritDoc />
        public string GroupKey
        {
            get
            {
                return this.groupKey;
            }
            set
            {
                this.groupKey = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string DataSource
        {
            get
            {
                return this.dataSource;
            }
            set
            {
                // Neither constructor sets DataSource, so it stays null until assigned.
                this.dataSource = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public IAuthor Author { get; set; }

        /// <inheritDoc />
        public DateTime DateCreated { get; set; }

        /// <inheritDoc />
        public Nullable<decimal> AverageRating { get; set; }

        private string key;
        private string type;
        private string behavior;
        private string title;
        private string language;
        private string groupKey;
        private string dataSource;
        /// <summary>
        /// One sanitizer per instance; its initializer runs before any constructor body, so the
        /// setters called from the constructors find it ready.
        /// </summary>
        private HtmlSanitizer htmlSanitizer = new HtmlSanitizer();
    }
}
