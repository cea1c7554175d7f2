/*
 * Integration tests that run WordpressRepository against a live MariaDB database named by the
 * WORDPRESS_TEST_CONNECTION environment variable. Each instance creates its own posts and postmeta
 * tables under a random prefix in the constructor and drops them in Dispose. Since xUnit builds a
 * fresh instance for every test, no test sees another's rows. A test seeds rows through Post and
 * Meta, then builds a repository with NewRepository, which points it at the same prefix and
 * connection and calls Init. It then checks the item tree, loaded fields, aggregated import field
 * names, UTF-8 handling and reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Wordpress;
using Xunit;

namespace BackEnd.Tests
{
    public class WordpressTests : IDisposable
    {
        /// <summary>
        /// Mixes non-ASCII scripts with a character outside the Basic Multilingual Plane, which
        /// only survives a round trip if tables and session use four-byte utf8mb4.
        /// </summary>
        private const string Utf8Text = "Grüße – 日本語 🚀";
        private readonly string _connectionString;
        private readonly string _prefix;

        /// <summary>
        /// Builds the prefix from "t", the first 12 of the GUID's 32 hex digits and "_", giving 14
        /// characters such as "t3f9a0c1b2d4e_", so each instance's tables stay apart from any
        /// other's.
        /// </summary>
        public WordpressTests() : this("t" + Guid.NewGuid().ToString("N").Substring(0, 12) + "_")
        {
        }

        /// <summary>Creates the posts tables under the given prefix; the back end's tests use the default "wp_".</summary>
        internal WordpressTests(string prefix)
        {
            _prefix = prefix;
            // Fails before any SQL runs when the variable is missing or blank, so the tests never
            // fall back to a default server.
            _connectionString = Environment.GetEnvironmentVariable("WORDPRESS_TEST_CONNECTION");
            if (string.IsNullOrWhiteSpace(_connectionString))
                throw new InvalidOperationException(
                    "WORDPRESS_TEST_CONNECTION is not set; the WordPress tests need a MariaDB connection string.");

            // Column order matters: Post inserts by position without a column list. The utf8mb4
            // charset lets four-byte text be stored.
            Exec("CREATE TABLE IF NOT EXISTS `" + _prefix + "posts` (ID BIGINT UNSIGNED NOT NULL PRIMARY KEY, " +
                 "post_title TEXT NOT NULL, post_name VARCHAR(200) NULL, post_type VARCHAR(20) NOT NULL, " +
                 "post_status VARCHAR(20) NOT NULL, post_date DATETIME NOT NULL, post_date_gmt DATETIME NOT NULL, " +
                 "post_content LONGTEXT NOT NULL, post_modified DATETIME NOT NULL, post_modified_gmt DATETIME NOT NULL, " +
                 "post_mime_type VARCHAR(100) NULL, guid VARCHAR(255) NULL) DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
            // meta_value is nullable so Meta can store a SQL NULL, which the field-loading test
            // expects to read back as an empty string.
            Exec("CREATE TABLE IF NOT EXISTS `" + _prefix + "postmeta` (meta_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY, " +
                 "post_id BIGINT UNSIGNED NOT NULL, meta_key VARCHAR(255) NULL, meta_value LONGTEXT NULL) " +
                 "DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci");
        }

        public void Dispose()
        {
            // One statement drops both tables, and IF EXISTS keeps Dispose from failing when a
            // table is already gone.
            Exec("DROP TABLE IF EXISTS `" + _prefix + "posts`, `" + _prefix + "postmeta`");
        }

        private void Exec(string sql, params object[] args)
        {
            using (var conn = new MySqlConnection(_connectionString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                for (var i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        internal void Post(int id, string type, string status, string title, string slug = null,
            string content = "", string mime = null, string guid = null)
        {
            var date = new DateTime(2024, 1, 2, 3, 4, 5);
            // @p5 fills post_date, post_date_gmt, post_modified and post_modified_gmt, so all four
            // dates start equal. slug lands in post_name, mime in post_mime_type and guid in the
            // last column.
            Exec("INSERT INTO `" + _prefix + "posts` VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p5,@p6,@p5,@p5,@p7,@p8)",
                id, title, slug, type, status, date, content, mime, guid);
        }

        private void Meta(int postId, string key, string value)
        {
            Exec("INSERT INTO `" + _prefix + "postmeta` (post_id, meta_key, meta_value) VALUES (@p0,@p1,@p2)", postId, key, value);
        }

        private WordpressRepository NewRepository()
        {
            // Both properties are set before Init; the missing-connection test shows Init refuses
            // to run without a connection string.
            var repo = new WordpressRepository { TablePrefix = _prefix, ConnectionString = _connectionString };
            repo.Init();
            return repo;
        }

        private static BaseModel Loaded(WordpressRepository repo, string id)
        {
            // The indexer throws KeyNotFoundException when Init left the id out of the tree, which
            // makes an excluded post fail loudly rather than load.
            var item = repo.AllItemsByKey[id];
            item.LoadFields(repo);
            return item;
        }

        [Fact]
        public void Tree_ItemFields_AndImportFieldNames_ComeFromTheDatabase()
        {
            Post(10, "post", "publish", "Hello World", "hello-world", "<p>Body</p>", guid: "http://site.test/?p=10");
            Post(11, "post", "draft", "Another", "another");
            // WordPress leaves a draft's GMT date at zero.
            Exec("UPDATE `" + _prefix + "posts` SET post_date_gmt = @p0 WHERE ID = @p1", "0000-00-00 00:00:00", 11);
            Post(20, "page", "publish", "About", "about");
            Meta(10, "subtitle", "Sub");
            Meta(10, "_edit_lock", "123:1");

            var repo = NewRepository();

            var root = repo.AllItemsByKey[WordpressRepository.RootId];
            Assert.True(root.HasChildren);
            // Type nodes hang directly under the root in type-name order, so page precedes post.
            Assert.Equal(new[] { "type:page", "type:post" },
                repo.AllItems.Where(i => i.ParentId == WordpressRepository.RootId).Select(i => i.Id));
            var posts = repo.AllItems.Where(i => i.ParentId == "type:post").ToList();
            // Posts are expected in slug order, not ID order: "another" sorts before
            // "hello-world", so 11 comes before 10.
            Assert.Equal(new[] { "11", "10" }, posts.Select(p => p.Id));
            Assert.Equal(new[] { "another", "hello-world" }, posts.Select(p => p.Name));
            Assert.All(posts, p => Assert.Equal("Content", p.Type));
            Assert.True(repo.AllItemsByKey["type:post"].HasChildren);
            Assert.False(posts[0].HasChildren);

            var item = Loaded(repo, "10");
            Assert.Equal("Hello World", item.FieldsDictionary["post_title"].Value);
            Assert.Equal("<p>Body</p>", item.FieldsDictionary["post_content"].Value);
            // Dates are expected as DateTime round-trip ("o") strings.
            Assert.Equal("2024-01-02T03:04:05.0000000", item.FieldsDictionary["post_date"].Value);
            Assert.Equal("Sub", item.FieldsDictionary["subtitle"].Value);
            // Meta keys starting with an underscore are expected to be hidden from item fields.
            Assert.False(item.FieldsDictionary.ContainsKey("_edit_lock"));
            // The zeroed GMT date of the draft is expected to read as DateTime.MinValue rather
            // than fail.
            Assert.Equal(DateTime.MinValue.ToString("o"), Loaded(repo, "11").FieldsDictionary["post_date_gmt"].Value);

            // Meta names are grouped under their post type, while table columns and "Item Name"
            // fall under "System".
            var names = repo.GetAggregateImportFieldTuples(WordpressRepository.RootId, true);
            Assert.Contains(("subtitle", "post"), names);
            Assert.Contains(("post_title", "System"), names);
            Assert.Contains(("Item Name", "System"), names);
            Assert.DoesNotContain(names, n => n.FieldName == "_edit_lock");
        }

        [Fact]
        public void Tree_LeavesOutExcludedTypesAndStatuses_MarksMedia_AndFallsBackToTitle()
        {
            // An empty slug and a null slug both fall back to the title as the item's Name.
            Post(1, "post", "private", "Private One", "");
            Post(2, "post", "pending", "Pending Two", null);
            Post(3, "post", "future", "Future Three", "future-three");
            Post(4, "post", "trash", "Trashed");
            Post(5, "post", "auto-draft", "Auto Draft");
            Post(6, "revision", "publish", "Revision");
            Post(7, "nav_menu_item", "publish", "Menu");
            Post(8, "oembed_cache", "publish", "Cache");
            Post(9, "wp_block", "trash", "Only trashed type");
            Post(30, "attachment", "inherit", "Picture", "picture", mime: "image/jpeg");

            var repo = NewRepository();

            // trash and auto-draft posts and the revision, nav_menu_item and oembed_cache types
            // are expected to be left out. wp_block has only a trashed post, so it gets no type
            // node.
            Assert.Equal(new[] { "type:attachment", "type:post" },
                repo.AllItems.Where(i => i.ParentId == WordpressRepository.RootId).Select(i => i.Id));
            // Names sort ignoring case; ordinal order would put the capitalised titles before
            // "future-three".
            Assert.Equal(new[] { "future-three", "Pending Two", "Private One" },
                repo.AllItems.Where(i => i.ParentId == "type:post").Select(i => i.Name));
            // The root and each type node are the templates; individual posts are not.
            Assert.Equal(new[] { WordpressRepository.RootId, "type:attachment", "type:post" },
                repo.GetTemplates().Select(t => t.Id));

            var media = repo.AllItemsByKey["30"];
            Assert.Equal("Media", media.Type);
            Assert.True(repo.IsMediaItem(media));
            Assert.False(repo.IsMediaItem(repo.AllItemsByKey["1"]));
        }

        [Fact]
        public void ItemFields_ReadColumnsThenVisibleMeta_AndNonPostIdsGetNone()
        {
            Post(40, "attachment", "publish", "Pic", "pic", mime: "image/png",
                guid: "http://site.test/wp-content/uploads/2024/01/pic.png");
            Post(41, "post", "publish", "No guid");
            Post(42, "post", "publish", "Odd guid", guid: "not a uri");
            Meta(40, "a_b", "kept");
            Meta(40, "x", null);
            Meta(40, "_wp_attached_file", "2024/01/pic.png");
            Meta(40, "__hidden", "no");

            var repo = NewRepository();

            var pic = Loaded(repo, "40");
            // Columns come first in table order, skipping null ones, then relative_path taken from
            // the guid's path, then visible meta in insertion order. The single-underscore and
            // double-underscore keys are dropped, while "a_b", with an inner underscore, is kept.
            Assert.Equal(new[]
            {
                "post_title", "post_name", "post_type", "post_status", "post_date", "post_date_gmt", "post_content",
                "post_modified", "post_modified_gmt", "post_mime_type", "guid", "relative_path", "a_b", "x"
            }, pic.Fields.Select(f => f.FieldName));
            // Fields and FieldsList are expected to be the same list object, not two copies.
            Assert.Same(pic.Fields, pic.FieldsList);
            Assert.All(pic.Fields, f => Assert.Equal("40", f.ItemId));
            Assert.Equal("image/png", pic.FieldsDictionary["post_mime_type"].Value);
            Assert.Equal("/wp-content/uploads/2024/01/pic.png", pic.FieldsDictionary["relative_path"].Value);
            // A null meta value is expected to surface as an empty string.
            Assert.Equal("", pic.FieldsDictionary["x"].Value);

            var noGuid = Loaded(repo, "41");
            Assert.False(noGuid.FieldsDictionary.ContainsKey("post_mime_type"));
            Assert.False(noGuid.FieldsDictionary.ContainsKey("guid"));
            var oddGuid = Loaded(repo, "42");
            // A guid that does not parse as a URI is still shown, but no relative_path is derived
            // from it.
            Assert.Equal("not a uri", oddGuid.FieldsDictionary["guid"].Value);
            Assert.False(oddGuid.FieldsDictionary.ContainsKey("relative_path"));

            // Covers the root, a type node, a load-more node, zero, a negative id and an id with
            // no row. Fields start null, so the assertions show that LoadItemFields assigns empty
            // lists rather than leaving them unset.
            foreach (var id in new[] { WordpressRepository.RootId, "type:post", WordpressRepository.LoadMoreNodeIdPrefix + "type:post", "0", "-3", "999" })
            {
                var node = new BaseModel { Id = id, FieldsList = null, Fields = null };
                repo.LoadItemFields(node);
                Assert.Empty(node.Fields);
                Assert.Empty(node.FieldsList);
            }
        }

        [Fact]
        public void ImportFieldNames_FollowScope_KeepSystemGroup_AndSortByName()
        {
            Post(50, "post", "publish", "P1");
            Post(51, "page", "publish", "G1");
            Post(52, "post", "trash", "Gone");
            Meta(50, "Zeta", "1");
            // A meta key equal to a column name must not produce a second post_title entry.
            Meta(50, "post_title", "shadow");
            Meta(51, "alpha", "2");
            // Meta of a trashed post is expected to be left out of the aggregate.
            Meta(52, "trashed_key", "3");

            var repo = NewRepository();
            var systemNames = repo.GetAggregateImportFieldTuples("no-such-node", true);
            // For a node that does not exist, only the 14 System names are expected, already
            // sorted ignoring case.
            Assert.Equal(14, systemNames.Count);
            Assert.All(systemNames, n => Assert.Equal("System", n.GroupLabel));
            Assert.Equal(systemNames.Select(n => n.FieldName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase),
                systemNames.Select(n => n.FieldName));

            List<string> Custom(IEnumerable<(string FieldName, string GroupLabel)> tuples) =>
                tuples.Where(t => t.GroupLabel != "System").Select(t => t.GroupLabel + "/" + t.FieldName).ToList();

            var all = repo.GetAggregateImportFieldTuples(WordpressRepository.RootId, true);
            Assert.Equal(new[] { "page/alpha", "post/Zeta" }, Custom(all));
            Assert.Single(all, n => n.FieldName == "post_title");
            Assert.Equal(all.Select(n => n.FieldName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase),
                all.Select(n => n.FieldName));
            // An empty node id without the flag is expected to give the same custom names as the
            // root with it.
            Assert.Equal(Custom(all), Custom(repo.GetAggregateImportFieldTuples("", false)));

            Assert.Equal(new[] { "page/alpha" }, Custom(repo.GetAggregateImportFieldTuples("type:page", true)));
            // A post id scopes the names to that post's type.
            Assert.Equal(new[] { "page/alpha" }, Custom(repo.GetAggregateImportFieldTuples("51", false)));
            // The extra argument, with its spaces trimmed, selects the post type and overrides the
            // page scope.
            Assert.Equal(new[] { "post/Zeta" }, Custom(repo.GetAggregateImportFieldTuples("type:page", true, " post ")));
            Assert.Empty(Custom(repo.GetAggregateImportFieldTuples("999", true)));
        }

        [Fact]
        public void Utf8Text_RoundTrips_AndSessionIsSwitchedToUtf8mb4()
        {
            Post(60, "post", "publish", Utf8Text, "", Utf8Text);
            Meta(60, "note", Utf8Text);

            var repo = NewRepository();
            Assert.Equal(Utf8Text, repo.AllItemsByKey["60"].Name);
            var item = Loaded(repo, "60");
            Assert.Equal(Utf8Text, item.FieldsDictionary["post_title"].Value);
            Assert.Equal(Utf8Text, item.FieldsDictionary["post_content"].Value);
            Assert.Equal(Utf8Text, item.FieldsDictionary["note"].Value);

            using (var conn = new MySqlConnection(_connectionString))
            {
                // A null connection and a closed one are both accepted without error.
                WordpressRepository.ApplyUtf8Session(null);
                WordpressRepository.ApplyUtf8Session(conn); // closed: nothing is sent
                conn.Open();
                // Forces latin1 first, so the query below proves that ApplyUtf8Session itself
                // switched the session.
                new MySqlCommand("SET NAMES latin1", conn).ExecuteNonQuery();
                WordpressRepository.ApplyUtf8Session(conn);
                using (var cmd = new MySqlCommand("SELECT @@character_set_connection, @@collation_connection", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("utf8mb4", reader.GetString(0));
                    Assert.Equal("utf8mb4_unicode_ci", reader.GetString(1));
                }
            }
        }

        [Fact]
        public void ConnectionString_MissingIsRefused_AndOnlyAChangeReloadsTheTree()
        {
            var empty = new WordpressRepository { TablePrefix = _prefix };
            var ex = Assert.Throws<InvalidOperationException>(() => empty.Init());
            Assert.Contains("connection string is not set", ex.Message);

            Post(70, "post", "publish", "First");
            var repo = NewRepository();
            Loaded(repo, "70");
            // The static LoadItemFields("70") is non-empty once item 70 has been loaded, and stays
            // so until a reload.
            Assert.NotEmpty(WordpressRepository.LoadItemFields("70"));
            Post(71, "post", "publish", "Second");

            // Assigning the same connection string does not reload, so post 71, added after Init,
            // stays unknown.
            repo.ConnectionString = _connectionString;
            Assert.False(repo.AllItemsByKey.ContainsKey("71"));

            // A trailing ";" makes the string differ while reaching the same database. That change
            // triggers the reload, which clears the static fields for 70 and rebuilds the tree
            // with 71.
            repo.ConnectionString = _connectionString + ";";
            Assert.Empty(WordpressRepository.LoadItemFields("70"));
            Assert.Contains(repo.AllItems, i => i.Id == "71");
            Assert.True(repo.AllItemsByKey.ContainsKey("71"));
        }
    }
}
