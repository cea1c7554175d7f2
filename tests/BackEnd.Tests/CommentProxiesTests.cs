/*
 * Checks that the comment proxy types strip markup from their text, whether it arrives through a
 * constructor, a property setter or data-contract deserialization. Script and iframe elements are
 * removed with their content, and event-handler and javascript-URL attributes are dropped, while
 * b, img, a and p tags remain. A separate test checks that a comment's string key fills its Guid
 * id only when the key parses as a Guid.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using Telerik.Lanverel.Services.Comments;
using Telerik.Lanverel.Services.Comments.Proxies;
using Xunit;

namespace BackEnd.Tests
{
    public class CommentProxiesTests
    {
        /// <summary>
        /// Mixes a plain b tag, a script element and an img with an onerror handler; the first test
        /// expects the script and its body to be gone and the img to keep only its src, now quoted.
        /// </summary>
        private const string Markup = "Hello <b>world</b><script>alert(1)</script><img src=x onerror=alert(2)>";

        [Fact]
        public void CommentBuiltFromMarkupKeepsOnlySafeHtml()
        {
            var author = new AuthorProxy("Ann<script>x()</script>", "ann@example.org");
            // A new comment starts as waiting for approval, and the last argument comes back as
            // its Rating.
            var comment = new CommentProxy(Markup, "thread<script>t</script>", author, "10.0.0.1", 4.5m);

            Assert.Equal("Hello <b>world</b><img src=\"x\">", comment.Message);
            Assert.Equal("thread", comment.ThreadKey);
            Assert.Equal("Ann", comment.Author.Name);
            Assert.Equal(StatusConstants.WaitingForApproval, comment.Status);
            Assert.Equal(4.5m, comment.Rating);
        }

        [Fact]
        public void CommentKeySetsIdOnlyWhenItIsAGuid()
        {
            var id = Guid.NewGuid();
            // Setting Key to a Guid-formatted string also sets Id.
            var comment = new CommentProxy("m", "t", null, null) { Key = id.ToString() };
            Assert.Equal(id, comment.Id);

            // A key that does not parse resets Id to Guid.Empty rather than keeping the earlier
            // value.
            comment.Key = "not-a-guid";
            Assert.Equal(Guid.Empty, comment.Id);
        }

        [Fact]
        public void ThreadAndGroupSanitizeTheirText()
        {
            // The culture comes back as its name in Language.
            var thread = new ThreadProxy("T<script>s</script>", "Blog<iframe></iframe>", "g<script></script>", null, new CultureInfo("de-DE"))
            {
                DataSource = "<a href=\"javascript:alert(1)\">ds</a>"
            };
            Assert.Equal("T", thread.Title);
            Assert.Equal("Blog", thread.Type);
            Assert.Equal("g", thread.GroupKey);
            Assert.Equal("de-DE", thread.Language);
            // A javascript: href is removed entirely, leaving a bare anchor.
            Assert.Equal("<a>ds</a>", thread.DataSource);

            var group = new GroupProxy("G<script>s</script>", "<p onclick=\"x()\">d</p>", null);
            Assert.Equal("G", group.Name);
            Assert.Equal("<p>d</p>", group.Description);
        }

        [Fact]
        public void AuthorReadThroughItsDataContractIsSanitized()
        {
            var serializer = new DataContractSerializer(typeof(AuthorProxy));
            // Elements are in alphabetical order, the default data-contract member order, and the
            // namespace must match the contract's or ReadObject will not accept the root element.
            var xml = "<AuthorProxy xmlns=\"http://schemas.datacontract.org/2004/07/Telerik.Lanverel.Services.Comments.Proxies\">"
                + "<Email>e@example.org</Email><Key>k</Key><Name>N&lt;script&gt;x&lt;/script&gt;</Name></AuthorProxy>";

            var author = (AuthorProxy)serializer.ReadObject(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));

            // DataContractSerializer does not run constructors, so the escaped script in Name must
            // be stripped on this path as well.
            Assert.Equal("N", author.Name);
            Assert.Equal("k", author.Key);
            Assert.Equal("e@example.org", author.Email);
        }
    }
}
