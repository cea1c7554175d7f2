using System.Runtime.Serialization;
using Ganss.Xss;

namespace Telerik.Lanverel.Services.Comments.Proxies
{
    /// <summary>
    /// A proxy for <see cref="IAuthor"/>
    /// </summary>
    [DataContract]
    public class AuthorProxy : IAuthor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorProxy"/> class.
        /// </summary>
        public AuthorProxy()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorProxy"/> class.
        /// </summary>
        /// <param name="authorKey">The author key.</param>
        public AuthorProxy(string authorKey)
        {
            // The Key setter sanitizes the value, so the stored key may differ from authorKey when
            // the input contains markup.
            this.Key = authorKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorProxy"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="email">The email.</param>
        public AuthorProxy(string name, string email)
        {
            // Both values go through the sanitizing setters; Key stays null with this overload.
            this.Name = name;
            this.Email = email;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorProxy"/> class.
        /// </summary>
        /// <param name="source">The <see cref="IAuthor"/>.</param>
        internal AuthorProxy(IAuthor source)
        {
            // Values are copied through the sanitizing setters, so a proxy built from an
            // unsanitized IAuthor stores cleaned text; a null source throws here.
            this.Key = source.Key;
            this.Name = source.Name;
            this.Email = source.Email;
        }

        /// <inheritDoc />
        [DataMember]
        public string Key
        {
            get
            {
                return this.key;
            }
            set
            {
                // Every assignment, including one made while deserializing through the data
                // contract, passes through the sanitizer before being stored.
                this.key = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <inheritDoc />
        [DataMember]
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
        [DataMember]
        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.email = this.htmlSanitizer.Sanitize(value);
            }
        }

        /// <summary>
        /// The data contract skips constructors and field initializers, so a deserialized proxy
        /// builds its sanitizer here, before its values are assigned.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            this.htmlSanitizer = new HtmlSanitizer();
        }

        private string key;
        private string name;
        private string email;
        /// <summary>
        /// Each proxy creates its own sanitizer instance, so one is built for every author object.
        /// </summary>
        private HtmlSanitizer htmlSanitizer = new HtmlSanitizer();
    }
}
