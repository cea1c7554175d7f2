using System;
using Ganss.Xss;

namespace Telerik.Lanverel.Services.Comments.Proxies
{
    /// <summary>
    /// A proxy for <see cref="IGroup"/>
    /// </summary>
    public class GroupProxy : IGroup
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupProxy" /> class.
        /// </summary>
        protected internal GroupProxy()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupProxy" /> class.
        /// </summary>
        /// <param name="name">The group name.</param>
        /// <param name="description">The group description.</param>
        /// <param name="author">The group author.</param>
        public GroupProxy(string name, string description, IAuthor author)
        {
            // Key is left null by this constructor and DateCreated keeps its default value.
            this.Name = name;
            this.Description = description;
            // The author object is stored as given; its values are sanitized only if it is itself
            // one of the proxies.
            this.Author = author;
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
                this.key = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = this.htmlSanitizer.Sanitize(value);
            }
        }


        /// <inheritDoc />
        public IAuthor Author { get; set; }

        /// <inheritDoc />
        public DateTime DateCreated { get; set; }

        private string key;
        private string name;
        private string description;
        /// <summary>
        /// Key, Name and Description are the only values sanitized; DateCreated and Author are
        /// stored unchanged.
        /// </summary>
        private HtmlSanitizer htmlSanitizer = new HtmlSanitizer();
    }
}
