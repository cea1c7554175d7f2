using System;
using Ganss.Xss;

namespace Telerik.Lanverel.Services.Comments.Proxies
{
    /// <summary>
    /// A proxy for <see cref="ICommentApi"/>
    /// </summary>
    public class CommentProxy : ICommentApi
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommentProxy"/> class.
        /// </summary>
        protected internal CommentProxy()
        {
            // New comments start as waiting for approval; the public constructors chain to this
            // one, so they inherit that status.
            this.Status = StatusConstants.WaitingForApproval;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommentProxy"/> class.
        /// </summary>
        /// <param name="message">The comment message.</param>
        /// <param name="threadKey">The comment thread key.</param>
        /// <param name="author">The comment author.</param>
        /// <param name="authorIpAddress">The comment author IP address.</param>
        public CommentProxy(string message, string threadKey, IAuthor author, string authorIpAddress)
            : this()
        {
            this.Message = message;
            this.ThreadKey = threadKey;
            this.Author = author;
            this.AuthorIpAddress = authorIpAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommentProxy"/> class.
        /// </summary>
        /// <param name="message">The comment message.</param>
        /// <param name="threadKey">The comment thread key.</param>
        /// <param name="author">The comment author.</param>
        /// <param name="authorIpAddress">The comment author IP address.</param>
        /// <param name="rating">The comment rating.</param>
        public CommentProxy(string message, string threadKey, IAuthor author, string authorIpAddress, Nullable<decimal> rating) 
            : this(message, threadKey, author, authorIpAddress)
        {
            // Rating is stored as given; there is no range check here.
            this.Rating = rating;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommentProxy"/> class.
        /// </summary>
        /// <param name="source">The <see cref="IComment"/>.</param>
        internal CommentProxy(IComment source)
        {
            // This constructor does not chain to the default one, so Status comes only from the
            // source and WaitingForApproval is not applied.
            this.Key = source.Key;
            this.Message = source.Message;
            this.Status = source.Status;
            this.ThreadKey = source.ThreadKey;
            this.AuthorIpAddress = source.AuthorIpAddress;
            // A new AuthorProxy is always built from source.Author, so a null Author on the source
            // makes this constructor throw.
            this.Author = new AuthorProxy(source.Author);
            this.DateCreated = source.DateCreated;
            this.CustomData = source.CustomData;
            this.LastModified = source.LastModified;
            // LastModifiedBy may be null, so it is wrapped only when present.
            this.LastModifiedBy = source.LastModifiedBy != null ? new AuthorProxy(source.LastModifiedBy) : null;
            this.Rating = source.Rating;
        }

        /// <inheritDoc />
        public Guid Id
        {
            get
            {
                return this.id;
            }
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
                // Id is set only when the sanitized key parses as a Guid; a key that does not
                // parse sets Id to Guid.Empty, because TryParse writes the empty value on failure.
                Guid.TryParse(this.key, out this.id);
            }
        }

        /// <inheritDoc />
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string ThreadKey
        {
            get
            {
                return this.threadKey;
            }
            set
            {
                this.threadKey = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public string AuthorIpAddress
        {
            get
            {
                return this.authorIpAddress;
            }
            set
            {
                this.authorIpAddress = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public IAuthor Author { get; set; }

        /// <inheritDoc />
        public DateTime DateCreated { get; set; }

        /// <inheritDoc />
        public string CustomData
        {
            get
            {
                return this.customData;
            }
            set
            {
                this.customData = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        public DateTime LastModified { get; set; }

        /// <inheritDoc />
        public IAuthor LastModifiedBy { get; set; }

        /// <inheritDoc />
        public Nullable<decimal> Rating { get; set; }

        private string authorIpAddress;

        private string threadKey;
        private string status;
        private string message;
        private string key;
        private Guid id;
        private string customData;
        /// <summary>
        /// Author and LastModifiedBy are stored as given, so only the string members of this class
        /// are sanitized on assignment.
        /// </summary>
        private HtmlSanitizer htmlSanitizer = new HtmlSanitizer();
    }
}
