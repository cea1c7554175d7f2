/*
 * Checks how Lanverel source connection settings are written to stored strings and read back, and
 * how a Lanverel model fills its field list. Three stored forms are used: JSON with a URL and
 * access key, an older "url|key" pipe string, and a JSON link that holds only a connection id.
 * TryParse accepts the first two, and TryParseLink accepts only the third. The tests also fix how
 * URLs are normalized. They show that LoadFields from JSON replaces the field list, while
 * LoadFields with a repository builds Id, Name and HandleId fields when no fields are present.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon.Lanverel;
using Syridor.Chameleon.Lanverel.Models;
using Syridor.Chameleon.Shared.Repositories;
using Xunit;

namespace BackEnd.Tests
{
    public class LanverelSourceTests
    {
        /// <summary>
        /// One OData page holding a single item. Its keys come in a fixed order so that field order
        /// can be asserted. Summary is an object and Tags is an array, to show how nested values
        /// are stored.
        /// </summary>
        private const string ODataPage =
            "{\"@odata.context\":\"https://cms.example.org/api/default/$metadata#newsitems\",\"value\":["
            + "{\"Id\":\"bc14ca35-983c-4425-8228-8902a66576bf\",\"Title\":\"Opening day\",\"UrlName\":\"opening-day\","
            + "\"Summary\":{\"en\":\"Doors open\"},\"Tags\":[\"news\",\"events\"]}]}";

        [Fact]
        public void ConnectionStringIsParsedAndAnODataItemBecomesAModelWithFields()
        {
            // The host and key carry spaces, extra slashes and a leading byte-order mark. The
            // round trip at the end of this block holds only because ToCredentialsConnectionString
            // already writes the normalized URL and the trimmed key: the parsed config writes
            // those same values back.
            string stored = LanverelSourceConnectionConfig.ToCredentialsConnectionString(" cms.example.org// ", " \uFEFFkey-123 ");
            Assert.True(LanverelSourceConnectionConfig.TryParse(stored, out LanverelSourceConnectionConfig config));
            Assert.Equal("https://cms.example.org/", config.Url);
            Assert.Equal("key-123", config.AccessKey);
            // A credentials string carries no link id, so the parsed config has none.
            Assert.Null(config.LanverelConnectionId);
            Assert.Equal(stored, config.ToConnectionString());

            // Takes the single entry of the page's value array, in the shape the model receives
            // it.
            JObject source = (JObject)JObject.Parse(ODataPage)["value"][0];
            var item = new LanverelModel { Id = (string)source["Id"], Name = (string)source["Title"] };
            // Loading from JSON first means the repository overload that follows finds fields
            // already present and keeps them. A null repository is accepted there.
            item.LoadFields(source);
            item.LoadFields((IBaseRepository)null);

            // Fields follow the JSON property order, and each field's Name equals its FieldName.
            Assert.Equal(new[] { "Id", "Title", "UrlName", "Summary", "Tags" }, item.FieldsList.Select(f => f.FieldName));
            Assert.Equal(item.FieldsList.Select(f => f.FieldName), item.FieldsList.Select(f => f.Name));
            Assert.Equal("opening-day", item.FieldsList[2].Value);
            // Object and array values are stored as JSON text, so they parse back into the same
            // object and array.
            Assert.Equal("Doors open", (string)JObject.Parse(item.FieldsList[3].Value)["en"]);
            Assert.Equal(new[] { "news", "events" }, JArray.Parse(item.FieldsList[4].Value).Select(t => (string)t));
            // Each of the five fields gets its own Id.
            Assert.Equal(5, item.FieldsList.Select(f => f.Id).Distinct().Count());
        }

        [Fact]
        public void JsonConnectionStringsNeedUrlAndKeyAndNeverFallBackToPipes()
        {
            // Whitespace around the JSON is allowed, and camel-case keys are read. A URL that
            // already has a scheme and a trailing slash is kept as it is.
            Assert.True(LanverelSourceConnectionConfig.TryParse("  {\"url\":\"http://cms.local:8080/\",\"accessKey\":\"k\"}  ", out var camel));
            Assert.Equal("http://cms.local:8080/", camel.Url);
            Assert.Equal("k", camel.AccessKey);

            Assert.True(LanverelSourceConnectionConfig.TryParse("{\"Url\":\"a.org\",\"url\":\"b.org\",\"AccessKey\":\"K\",\"accessKey\":\"k\"}", out var both));
            Assert.Equal("https://a.org/", both.Url);
            Assert.Equal("K", both.AccessKey);

            // A JSON string without an access key fails, and the out value is null rather than a
            // partial config.
            Assert.False(LanverelSourceConnectionConfig.TryParse("{\"Url\":\"a.org\"}", out var noKey));
            Assert.Null(noKey);
            Assert.False(LanverelSourceConnectionConfig.TryParse("{\"Url\":\" \",\"AccessKey\":\"k\"}", out _));
            // Broken JSON fails even though it contains a pipe, so it is not read again as a pipe
            // string.
            Assert.False(LanverelSourceConnectionConfig.TryParse("{\"Url\":\"a.org|key\"", out var broken));
            Assert.Null(broken);
            // A link string carries only an id and is not a credentials config. A null key
            // produces an empty key, which fails.
            Assert.False(LanverelSourceConnectionConfig.TryParse(LanverelSourceConnectionConfig.ToLinkConnectionString(4), out _));
            Assert.False(LanverelSourceConnectionConfig.TryParse(LanverelSourceConnectionConfig.ToCredentialsConnectionString("a.org", null), out _));
            Assert.False(LanverelSourceConnectionConfig.TryParse(" \t", out _));
            Assert.False(LanverelSourceConnectionConfig.TryParse(null, out _));
        }

        [Fact]
        public void LegacyPipeStringsSplitAtTheLastPipe()
        {
            // Both sides of the pipe are trimmed, and the host is given a scheme and a trailing
            // slash.
            Assert.True(LanverelSourceConnectionConfig.TryParse(" cms.example.org/ | abc ", out var legacy));
            Assert.Equal("https://cms.example.org/", legacy.Url);
            Assert.Equal("abc", legacy.AccessKey);

            Assert.True(LanverelSourceConnectionConfig.TryParse("HTTP://host/a|b|key", out var pipeInUrl));
            Assert.Equal("HTTP://host/a|b/", pipeInUrl.Url);
            Assert.Equal("key", pipeInUrl.AccessKey);

            // These fail because of an empty URL, an empty key, and no pipe at all, in that order.
            foreach (string bad in new[] { " |key", "cms.example.org| ", "cms.example.org" })
            {
                Assert.False(LanverelSourceConnectionConfig.TryParse(bad, out var config), bad);
                Assert.Null(config);
            }
        }

        [Fact]
        public void LinkStringsCarryOnlyAPositiveConnectionId()
        {
            string link = LanverelSourceConnectionConfig.ToLinkConnectionString(7);
            Assert.True(LanverelSourceConnectionConfig.TryParseLink(link, out int id));
            Assert.Equal(7, id);
            // The id may be a quoted number under a camel-case key. When both spellings are
            // present, the Pascal-case key wins, giving 3 and not 9.
            Assert.True(LanverelSourceConnectionConfig.TryParseLink(" {\"lanverelConnectionId\":\"12\"}", out id));
            Assert.Equal(12, id);
            Assert.True(LanverelSourceConnectionConfig.TryParseLink("{\"LanverelConnectionId\":3,\"lanverelConnectionId\":9}", out id));
            Assert.Equal(3, id);

            // Rejected inputs: zero, negative, non-numeric and fractional ids, a credentials
            // object, broken JSON, a bare number, a pipe string, empty and null. Each one also
            // sets the out id back to 0.
            foreach (string bad in new[] { "{\"LanverelConnectionId\":0}", "{\"LanverelConnectionId\":-2}", "{\"LanverelConnectionId\":\"x\"}",
                "{\"LanverelConnectionId\":1.5}", "{\"Url\":\"a.org\",\"AccessKey\":\"k\"}", "{\"LanverelConnectionId\":", "7", "a.org|7", "", null })
            {
                Assert.False(LanverelSourceConnectionConfig.TryParseLink(bad, out id), bad);
                Assert.Equal(0, id);
            }

            // The id is kept on the config built from a stored connection but not written out.
            LanverelSourceConnectionConfig fromLink = LanverelSourceConnectionConfig.FromLanverelConnection(7, "cms.example.org", "\uFEFFk ");
            Assert.Equal(7, fromLink.LanverelConnectionId);
            // The bare host and the key with a byte-order mark are cleaned the same way
            // ToCredentialsConnectionString cleans them, so the two strings are equal.
            Assert.Equal(LanverelSourceConnectionConfig.ToCredentialsConnectionString("https://cms.example.org", "k"), fromLink.ToConnectionString());
            Assert.False(LanverelSourceConnectionConfig.TryParseLink(fromLink.ToConnectionString(), out _));
        }

        [Fact]
        public void UrlsAreNormalizedWhenBuiltButWrittenBackAsStored()
        {
            Assert.Equal("https://cms.example.org/", LanverelSourceConnectionConfig.NormalizeUrl("cms.example.org"));
            Assert.Equal("Https://cms.example.org/sub/", LanverelSourceConnectionConfig.NormalizeUrl("  Https://cms.example.org/sub/// "));
            Assert.Equal("http://localhost:5000/", LanverelSourceConnectionConfig.NormalizeUrl("http://localhost:5000"));
            // Blank and null input both give an empty string, with no scheme added.
            Assert.Equal("", LanverelSourceConnectionConfig.NormalizeUrl("   "));
            Assert.Equal("", LanverelSourceConnectionConfig.NormalizeUrl(null));

            // Setting the properties directly skips normalization, and ToConnectionString writes
            // them unchanged.
            var raw = new LanverelSourceConnectionConfig { Url = " cms.example.org", AccessKey = " k " };
            Assert.Equal("{\"Url\":\" cms.example.org\",\"AccessKey\":\" k \"}", raw.ToConnectionString());
            // Null inputs become empty strings, not JSON nulls.
            Assert.Equal("{\"Url\":\"\",\"AccessKey\":\"\"}", LanverelSourceConnectionConfig.ToCredentialsConnectionString(null, null));
        }

        [Fact]
        public void DefaultFieldsAreBuiltOnlyWhenNoneWereLoaded()
        {
            // A whitespace-only HandleId adds no HandleId field. Every default field has an empty
            // Language.
            var plain = new LanverelModel { Id = "p1", Name = "Home", HandleId = " " };
            plain.LoadFields((IBaseRepository)null);
            Assert.Equal(new[] { "Id:p1", "Name:Home" }, plain.FieldsList.Select(f => f.FieldName + ":" + f.Value));
            Assert.All(plain.FieldsList, f => Assert.Equal(string.Empty, f.Language));

            // A null FieldsList is accepted and rebuilt.
            var handled = new LanverelModel { Id = "p2", Name = "About", HandleId = "h-9", FieldsList = null };
            handled.LoadFields((IBaseRepository)null);
            Assert.Equal(new[] { "Id:p2", "Name:About", "HandleId:h-9" }, handled.FieldsList.Select(f => f.FieldName + ":" + f.Value));

            // JSON replaces whatever was there, and later default loading keeps it.
            handled.LoadFields(JObject.Parse("{\"Title\":\"About us\",\"Count\":3,\"Flag\":true}"));
            handled.LoadFields((IBaseRepository)null);
            // Numbers and booleans become their .NET string forms, so true is stored as True.
            Assert.Equal(new[] { "Title:About us", "Count:3", "Flag:True" }, handled.FieldsList.Select(f => f.FieldName + ":" + f.Value));
            // A JSON null stays a null Value and does not become the text "null".
            handled.LoadFields(JObject.Parse("{\"Tags\":null}"));
            Assert.Null(Assert.Single(handled.FieldsList).Value);
            // An empty object leaves an empty field list.
            handled.LoadFields(new JObject());
            Assert.Empty(handled.FieldsList);
        }
    }
}
