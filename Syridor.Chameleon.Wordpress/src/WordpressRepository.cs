/*
 * Exposes a WordPress MySQL database as a tree of items with field lists, for the shared
 * repository layer. The tree is built lazily, under a lock, the first time AllItems is read. It
 * holds a synthetic root, one folder per post type found in the posts table, and one node per post
 * under its type folder. InitAllItems then indexes the nodes by id and by parent, and copies them
 * into a static map that the static legacy methods read through the single LegacyDefault instance.
 * Fields are not loaded with the tree: LoadItemFields reads a post's core columns and its meta
 * rows on demand. Each query opens its own utf8mb4 connection, and changing the connection string
 * clears the tree so the next read rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Wordpress.Model;
using MySqlConnector;

namespace Syridor.Chameleon.Wordpress
{
    public class WordpressRepository : BaseRepository
    {
        /// <summary>
        /// Hides the base member with the same name, so ParentId read through this type gives the
        /// synthetic root id.
        /// </summary>
        public new static string ParentId => RootId;

        /// <summary>
        /// Reads the shared instance's AllItems, so the first call builds the whole tree from the
        /// database. Only WordpressModel nodes are kept, and the root is one of them.
        /// </summary>
        public static List<WordpressModel> GetAllItems()
        {
            return LegacyDefault.AllItems
                .OfType<WordpressModel>()
                .ToList();
        }

        public static string GetLegacyConnectionString()
        {
            return LegacyDefault.ConnectionString;
        }

        /// <summary>
        /// Goes through the instance setter: a changed value clears the shared tree and both key
        /// maps, and a repeated value does nothing.
        /// </summary>
        public static void SetLegacyConnectionString(string value)
        {
            LegacyDefault.ConnectionString = value;
        }

        /// <summary>
        /// Exposes the static map itself, not a copy, so callers see each rebuild and clear.
        /// </summary>
        public static Dictionary<string, WordpressModel> LegacyAllItemsByKey => LegacyItemsByKey;

        public static void ReInitLegacy()
        {
            LegacyDefault.ReInit();
        }

        public static void InitLegacy()
        {
            LegacyDefault.Init();
        }

        /// <summary>
        /// Neither lookup builds the tree, so if InitLegacy or AllItems has not run yet, every id
        /// gives an empty list. An item found in the static map returns whatever FieldsList it
        /// already holds, loaded or not; only the fallback to the instance map calls the instance
        /// LoadItemFields first.
        /// </summary>
        public static List<FieldModel> LoadItemFields(string id)
        {
            // A null id becomes an empty string, which matches no node and ends in an empty list.
            var key = id ?? "";

            if (LegacyItemsByKey.TryGetValue(key, out var wp) || LegacyItemsByKey.TryGetValue(key.ToLowerInvariant(), out wp))
                return wp.FieldsList ?? new List<FieldModel>();

            if (LegacyDefault.AllItemsByKey.TryGetValue(key, out var item))
            {
                LegacyDefault.LoadItemFields(item);
                return item.FieldsList ?? new List<FieldModel>();
            }

            return new List<FieldModel>();
        }

        /// <summary>
        /// Fixed id of the synthetic root node; post type folders use it as their ParentId, and
        /// TryGetWordPressPostId rejects it as a post id.
        /// </summary>
        public const string RootId = "4CC3F5DB-C0A4-48EF-8857-749A9BA4AE44";

        public const int DefaultTreePageSize = 100;
        /// <summary>
        /// Ids starting with this prefix are rejected by TryGetWordPressPostId, so they never reach
        /// a posts query.
        /// </summary>
        public const string LoadMoreNodeIdPrefix = "__wp_load_more__|";

        /// <summary>Session charset for WordPress reads; matches DB UTF-8 collation in <see cref="MySqlConnector"/> connection settings.</summary>
        public const string Utf8SessionSql = "SET NAMES utf8mb4 COLLATE utf8mb4_unicode_ci";

        /// <summary>
        /// Starting value of TablePrefix; every query name is built as prefix plus "posts" or
        /// "postmeta", so "wp_" gives wp_posts and wp_postmeta.
        /// </summary>
        private const string DefaultTablePrefix = "wp_";

        /// <summary>
        /// Guards building and clearing the tree so two threads cannot build it at once or read a
        /// half-cleared state.
        /// </summary>
        private readonly object _lockObj = new object();

        private string _connectionString;
        /// <summary>
        /// The getter prefers a value set in code, then the "Wordpress" app setting, and returns an
        /// empty string if neither is present. Any exception from reading configuration is
        /// swallowed, and the empty result then makes OpenConnection throw.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_connectionString))
                    return _connectionString;

                try
                {
                    // Once found, the configured value is cached in the field, so later reads skip
                    // configuration until the setter changes it.
                    var fromConfig = ConfigurationManager.AppSettings["Wordpress"];
                    if (!string.IsNullOrWhiteSpace(fromConfig))
                        _connectionString = fromConfig;
                }
                catch
                {
                }

                return _connectionString ?? "";
            }
            set
            {
                // Setting the same value again skips ReInit, so an unchanged assignment keeps the
                // built tree.
                if (value != _connectionString)
                {
                    _connectionString = value;

                    // next getter will reload tree with updated prefix + connection
                    ReInit();
                }
            }
        }

        /// <summary>
        /// Null means not built yet; ReInit resets it to null to force a rebuild.
        /// </summary>
        private List<BaseModel> _allItems;
        public override List<BaseModel> AllItems
        {
            get
            {
                lock (_lockObj)
                {
                    // A non-empty list counts as built. BuildAllItems always adds the root, so one
                    // successful build is enough to stop further builds until ReInit.
                    if (_allItems != null && _allItems.Count > 0)
                        return _allItems;

                    // The build time is stored in a static on BaseRepository, so each instance
                    // that builds overwrites the previous value.
                    var sw = Stopwatch.StartNew();
                    _allItems = BuildAllItems();
                    // Must run after the list is assigned, because InitAllItems reads _allItems to
                    // fill the key and parent maps.
                    InitAllItems();
                    sw.Stop();
                    BaseRepository.LoadedInMs = sw.ElapsedMilliseconds;
                    return _allItems;
                }
            }
            set
            {
                // Replaces the list without the lock and without re-indexing, so AllItemsByKey,
                // the parent map and the static map keep their old contents until the next build.
                _allItems = value;
            }
        }

        public override void Init()
        {
            // Reading the property is what loads the tree; the value itself is discarded.
            var _ = AllItems; // triggers load
        }

        /// <summary>
        /// Clears everything the build produced, under the same lock as the build. LegacyItemsByKey
        /// is static, so this also empties the map that the static methods read, whichever instance
        /// calls it.
        /// </summary>
        public void ReInit()
        {
            lock (_lockObj)
            {
                _allItems = null;
                AllItemsByKey.Clear();
                LegacyItemsByKey.Clear();
                _allParentsByKey = new Dictionary<string, List<BaseModel>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// How many of the newest posts per type GetAggregateImportFieldTuples loads to find field
        /// names.
        /// </summary>
        private const int AggregateFieldSamplePostsPerType = 2;

        /// <summary>
        /// Distinct WordPress field names (<c>post_meta.meta_key</c> plus core <c>wp_posts</c> columns) for import filtering.
        /// Values use the WordPress post type slug as the group label.
        /// Built-in posts, pages, and media (<c>attachment</c>) rows are included.
        /// Set <paramref name="sourcePostType"/> to limit scope to one post type group (tree folder type:slug).
        /// </summary>
        public List<(string FieldName, string GroupLabel)> GetAggregateImportFieldTuples(
            string rootNodeId,
            bool recursive,
            string sourcePostType = null)
        {
            // Names are compared trimmed and case-insensitive, so the first group label recorded
            // for a name wins. Core columns added first therefore stay under "System" even when a
            // post's field list repeats them.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tuples = new List<(string, string)>();

            void Add(string fieldName, string groupLabel)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                    return;

                var trimmed = fieldName.Trim();
                if (!seen.Add(trimmed))
                    return;

                tuples.Add((trimmed, groupLabel ?? ""));
            }

            // Listing slots (not wp_postmeta).
            Add("Item Name", "System");
            Add("Item Id", "System");


            foreach (var column in ContentTypeInformationDTO.PostTableColumns)
            {
                Add(column.Name, "System");
            }

            // These three match the extra fields HydratePostTableColumns adds after the core
            // columns, so they are listed under "System" rather than a post type.
            Add("post_mime_type", "System");
            Add("guid", "System");
            Add("relative_path", "System");

            // A null root id is treated as empty, which ResolvePostTypesForAggregateImport takes
            // as the whole site, so every listed post type is scanned.
            var postTypes = ResolvePostTypesForAggregateImport(rootNodeId ?? "", recursive, sourcePostType);
            // With no post types there is nothing more to read, and only the system names are
            // returned, sorted.
            if (postTypes.Count == 0)
            {
                tuples.Sort((a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
                return tuples;
            }

            // Custom fields per post type from wp_postmeta
            var contentTypes = postTypes
                .Select(t => new WordpressModel(this)
                {
                    TemplateName = t,
                    Name = t,
                    Id = "type:" + t
                })
                .ToList();

            // One DISTINCT meta_key query per post type; keys starting with an underscore are
            // excluded by that SQL. Keys equal to a core column name are skipped here, so they
            // keep their "System" label.
            foreach (var typeInfo in GetContentTypesCustomFieldsIfAny(contentTypes))
            {
                var groupLabel = typeInfo.ContentType ?? "";
                foreach (var field in typeInfo.Fields)
                {
                    if (ContentTypeInformationDTO.PostTableColumns.Any(c =>
                            string.Equals(c.Name, field.Name, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    Add(field.Name, groupLabel);
                }
            }

            // Keys read from a few sample posts per type
            foreach (var postType in postTypes)
            {
                // Also picks up keys that only the loaded field list shows, which are labelled
                // with the sampled post's type. Each sample runs one query for its core columns
                // and one for its meta.
                var samplePostIds = GetSamplePostIdsForPostType(postType, AggregateFieldSamplePostsPerType);
                foreach (var postId in samplePostIds)
                {
                    // A post that fails to load is skipped so that one bad row does not stop the
                    // scan; its keys may still come from the DISTINCT query above.
                    try
                    {
                        var model = new WordpressModel(this)
                        {
                            Id = postId.ToString(),
                            TemplateName = postType,
                            Name = postType
                        };

                        LoadItemFields(model);
                        // LoadItemFields makes Fields and FieldsList the same list, so the
                        // fallback only matters when Fields stays null.
                        var fields = model.Fields ?? model.FieldsList;
                        if (fields == null)
                            continue;

                        foreach (var field in fields)
                        {
                            var name = field.Name ?? field.FieldName;
                            if (!string.IsNullOrWhiteSpace(name))
                                Add(name, postType);
                        }
                    }
                    catch
                    {
                        // skip unreadable posts while probing keys
                    }
                }
            }

            // Sorted by name only, case-insensitive, so the group label does not affect the order.
            tuples.Sort((a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
            return tuples;
        }

        /// <summary>
        /// Rules are tried in order, and the first that applies decides. An explicit type wins. A
        /// "type:" id gives its slug, so "type:page" gives "page". A numeric post id gives that
        /// post's type, or nothing if the row is missing. The root id or an empty id gives every
        /// listed type. Any other id gives an empty set.
        /// </summary>
        private HashSet<string> ResolvePostTypesForAggregateImport(string rootNodeId, bool recursive, string sourcePostType)
        {
            var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(sourcePostType))
            {
                types.Add(sourcePostType.Trim());
                return types;
            }

            var trimmedRoot = rootNodeId.Trim();
            if (trimmedRoot.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
            {
                // Five is the length of "type:", so the rest of the id is the slug.
                types.Add(trimmedRoot.Substring(5).Trim());
                return types;
            }

            if (TryGetWordPressPostId(trimmedRoot, out var postId))
            {
                // One query; an empty result means the post was not found or has no type, and the
                // set stays empty.
                var postType = TryGetPostTypeForPostId(postId);
                if (!string.IsNullOrWhiteSpace(postType))
                    types.Add(postType);

                return types;
            }

            if (string.Equals(trimmedRoot, RootId, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(trimmedRoot))
            {
                // Queries the database again rather than using the built tree, so this works
                // before AllItems is loaded, and excluded types stay out.
                foreach (var contentType in GetContentTypes())
                {
                    if (!string.IsNullOrWhiteSpace(contentType.TemplateName))
                        types.Add(contentType.TemplateName);
                }

                return types;
            }

            return types;
        }

        private string TryGetPostTypeForPostId(int postId)
        {
            // The prefix is spliced into the backtick-quoted table name with backticks doubled,
            // while the post id goes in as a parameter.
            var sql = "SELECT post_type FROM `" + SqlTablePrefix + "posts` WHERE ID = @postId LIMIT 1";
            using (var conn = OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@postId", postId);
                var scalar = cmd.ExecuteScalar();
                // A missing row (null) and a NULL column both give an empty string, which the
                // caller treats as no type.
                return scalar == null || scalar is DBNull ? "" : Convert.ToString(scalar)?.Trim() ?? "";
            }
        }

        /// <summary>
        /// Returns the highest IDs of the type first, at most maxSamples of them, using the same
        /// status filter as the tree. A blank type or a non-positive count returns an empty list
        /// without opening a connection.
        /// </summary>
        private List<int> GetSamplePostIdsForPostType(string postType, int maxSamples)
        {
            var ids = new List<int>();
            if (string.IsNullOrWhiteSpace(postType) || maxSamples <= 0)
                return ids;

            var sql = "SELECT ID FROM `" + SqlTablePrefix + "posts`\n" +
                      "WHERE post_type = @postType AND post_status IN ('publish','draft','private','pending','future','inherit')\n" +
                      "ORDER BY ID DESC LIMIT @limit";

            using (var conn = OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@postType", postType.Trim());
                cmd.Parameters.AddWithValue("@limit", maxSamples);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ids.Add(reader.GetInt32(0));
                    }
                }
            }

            return ids;
        }

        public override List<BaseModel> GetTemplates()
        {
            // WP has no templates; keep compatibility by returning folders as "templates".
            return AllItems.Where(i => string.Equals(i.Type, "Folder", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public override List<BaseModel> GetItems()
        {
            // Returns the cached list itself, building it first if needed.
            return AllItems;
        }

        public override List<BaseModel> GetFields()
        {
            // Not used yet (WP meta is loaded per content item into FieldsList).
            return new List<BaseModel>();
        }

        public override StatsObject GetStatistics(string nodeId)
        {
            return new StatsObject();
        }

        /// <summary>
        /// Media is recognised by the "attachment" post type, compared case-insensitive, not by the
        /// node's Type.
        /// </summary>
        public override bool IsMediaItem(BaseModel item)
        {
            return item != null
                && string.Equals(item.TemplateName, "attachment", StringComparison.OrdinalIgnoreCase);
        }

        public override byte[] GetMediaItemBlob(BaseModel item)
        {
            return null;
        }

        /// <summary>
        /// A null model or an empty id returns without touching its lists. Ids that are not post
        /// ids (root, "type:", load-more, non-numeric, or not above zero) get empty lists.
        /// Otherwise the post's core columns are added before its meta rows, so the list order is
        /// columns, then post_mime_type, guid and relative_path, then meta. If the post row is
        /// missing, only meta rows are added.
        /// </summary>
        public override void LoadItemFields(BaseModel baseModel)
        {
            if (baseModel == null || string.IsNullOrEmpty(baseModel.Id))
                return;

            if (!TryGetWordPressPostId(baseModel.Id, out var postId))
            {
                baseModel.FieldsList = new List<FieldModel>();
                baseModel.Fields = new List<FieldModel>();
                return;
            }

            // A new list, so calling this twice does not double the fields.
            baseModel.FieldsList = new List<FieldModel>();
            HydratePostTableColumns(baseModel, postId);
            HydrateCustomFields(baseModel);

            // Rebuilds each field with Name copied from FieldName, ItemId set to this model, and a
            // blank language defaulting to "en".
            baseModel.Fields = (baseModel.FieldsList ?? new List<FieldModel>())
                .Select(f => new FieldModel
                {
                    FieldName = f.FieldName,
                    Name = f.FieldName,
                    Value = f.Value,
                    Language = string.IsNullOrWhiteSpace(f.Language) ? "en" : f.Language,
                    ItemId = baseModel.Id
                })
                .ToList();

            // Backward compat: callers still use FieldsList
            baseModel.FieldsList = baseModel.Fields;
        }

        /// <summary>
        /// Rebuilds the id map and the parent map from _allItems, then marks which nodes have
        /// children and refreshes the static map. An item with an empty id is left out of both
        /// maps, and for a repeated id the first item is kept in the id map. Items with a null
        /// ParentId are grouped under the empty string.
        /// </summary>
        private void InitAllItems()
        {
            AllItemsByKey.Clear();
            _allParentsByKey = new Dictionary<string, List<BaseModel>>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in _allItems ?? new List<BaseModel>())
            {
                if (string.IsNullOrEmpty(item.Id))
                    continue;

                if (!AllItemsByKey.ContainsKey(item.Id))
                    AllItemsByKey[item.Id] = item;

                var pid = item.ParentId ?? "";
                if (!_allParentsByKey.ContainsKey(pid))
                    _allParentsByKey[pid] = new List<BaseModel>();
                _allParentsByKey[pid].Add(item);
            }

            foreach (var item in _allItems)
            {
                // HasChildren comes from the parent map. For example, the root is true whenever at
                // least one post type folder exists, and a post is false unless another item names
                // it as parent.
                item.HasChildren = _allParentsByKey.TryGetValue(item.Id, out var kids) && kids.Count > 0;

                // Posts already get the slug or the title as Name, so this only fills names that
                // are still blank.
                if (item is WordpressModel wp && string.IsNullOrWhiteSpace(wp.Name) && !string.IsNullOrWhiteSpace(wp.Title))
                    wp.Name = wp.Title;
            }

            SyncLegacyStaticMaps();
        }

        /// <summary>
        /// Builds the full tree with three kinds of queries: one listing post types, then one for
        /// each type's posts. Items come out as root, then type folders in slug order, then posts
        /// grouped by type and ordered by title within a type.
        /// </summary>
        private List<BaseModel> BuildAllItems()
        {
            var items = new List<BaseModel>();

            var root = new WordpressModel(this)
            {
                Id = RootId,
                Name = "Server",
                TemplateName = "root",
                Type = "Folder",
                ParentId = Guid.Empty.ToString()
            };
            items.Add(root);

            var contentTypes = GetContentTypes();
            // These objects carry only the type names, which LoadContentTypeChildren uses to pick
            // the parent folder for each type's posts.
            var contentTypesInformation = contentTypes.Select(c => new ContentTypeInformationDTO{ContentType =  c.TemplateName }).ToList();
            var children = LoadContentTypeChildren(contentTypes, contentTypesInformation);

            items.AddRange(contentTypes);
            items.AddRange(children);

            return items;
        }

        private List<WordpressModel> GetContentTypes()
        {
            var list = new List<WordpressModel>();

            // Only these statuses are listed; "inherit" is the one WordPress stores for media.
            // Trashed and auto-draft rows stay out of the tree, and the same filter is used by
            // every post query here.
            var sql = "SELECT DISTINCT post_type FROM `" + SqlTablePrefix + "posts` WHERE post_status IN ('publish','draft','private','pending','future','inherit') ORDER BY post_type";

            using (var conn = OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var postType = reader.GetString(0);
                    if (string.IsNullOrWhiteSpace(postType))
                        continue;

                    // Core types such as revisions and menu items are dropped here, so they get no
                    // folder and their posts are never loaded into the tree.
                    if (ExcludedPostTypes.Contains(postType))
                        continue;

                    // The "type:" id lets TryGetWordPressPostId and
                    // ResolvePostTypesForAggregateImport tell a folder from a numeric post id.
                    list.Add(new WordpressModel(this)
                    {
                        Name = postType,
                        TemplateName = postType,
                        Type = "Folder",
                        Id = "type:" + postType,
                        ParentId = RootId
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Runs one query on its own connection for each type. Each key found becomes a string
        /// field marked with the type's slug, and a type with no meta still gets an entry with an
        /// empty field list.
        /// </summary>
        private List<ContentTypeInformationDTO> GetContentTypesCustomFieldsIfAny(IEnumerable<WordpressModel> contentTypes)
        {
            var models = new List<ContentTypeInformationDTO>();

            foreach (var contentType in contentTypes)
            {
                var contentTypeInformationDTO = new ContentTypeInformationDTO
                {
                    ContentType = contentType.TemplateName
                };

                // The C# literal puts two backslashes into the SQL string, which MySQL reads as
                // one. The pattern is therefore a backslash-escaped underscore followed by %,
                // which excludes keys starting with "_", the prefix WordPress uses for hidden
                // meta.
                var sql = "SELECT DISTINCT meta_key FROM `" + SqlTablePrefix + "postmeta`\n" +
                          "WHERE post_id IN (SELECT ID FROM `" + SqlTablePrefix + "posts` WHERE post_type = @postType AND post_status IN ('publish','draft','private','pending','future','inherit'))\n" +
                          "AND meta_key NOT LIKE '\\\\_%' ESCAPE '\\\\'";

                using (var conn = OpenConnection())
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@postType", contentType.TemplateName);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Some environments have NULL meta_key; skip defensively.
                            if (reader.IsDBNull(0)) continue;

                            var metaKey = reader.GetString(0);
                            contentTypeInformationDTO.Fields.Add(
                                new FieldTypeInformationDTO(metaKey, FieldType.String, false));
                        }
                    }
                }

                models.Add(contentTypeInformationDTO);
            }

            return models;
        }

        private List<BaseModel> LoadContentTypeChildren(IReadOnlyList<WordpressModel> contentTypes,
            List<ContentTypeInformationDTO> contentTypesInformation)
        {
            var items = new List<BaseModel>();

            // Keyed case-insensitive so a type name from the information list still finds its
            // folder even if its case differs.
            var parentByType = contentTypes.ToDictionary(t => t.TemplateName, StringComparer.OrdinalIgnoreCase);

            foreach (var typeInfo in contentTypesInformation)
            {
                // A type with no folder is skipped, so its posts are not loaded.
                if (!parentByType.TryGetValue(typeInfo.ContentType, out var parent))
                    continue;

                var sql = "SELECT ID, post_title, post_name, post_type\n" +
                          "FROM `" + SqlTablePrefix + "posts`\n" +
                          "WHERE post_type = @postType AND post_status IN ('publish','draft','private','pending','future','inherit')\n" +
                          "ORDER BY post_title";

                using (var conn = OpenConnection())
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@postType", typeInfo.ContentType);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetInt32("ID").ToString();
                            var title = reader.GetString("post_title");
                            // A NULL slug is read as empty; the Name below then falls back to the
                            // title.
                            var slug = reader.IsDBNull(reader.GetOrdinal("post_name")) ? "" : reader.GetString("post_name");

                            // The numeric post ID becomes the node id, which is what
                            // TryGetWordPressPostId later parses. Only the exact lower-case
                            // "attachment" type is marked "Media", and every other type is
                            // "Content".
                            items.Add(new WordpressModel(this)
                            {
                                Id = id,
                                Title = title,
                                Name = string.IsNullOrWhiteSpace(slug) ? title : slug,
                                TemplateName = reader.GetString("post_type"),
                                Type = typeInfo.ContentType == "attachment" ? "Media" : "Content",
                                ParentId = parent.Id
                            });
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Reads meta for many posts in batches of 500 ids and appends each post's rows to its
        /// FieldsList, which must already exist. For example, 1,203 posts run three queries with
        /// 500, 500 and 203 parameters. Each id must be a numeric string, because it is parsed with
        /// int.Parse.
        /// </summary>
        private void AttachCustomFields(List<WordpressModel> posts)
        {
            var ids = posts.Select(p => p.Id).ToList();
            if (ids.Count == 0)
                return;

            var byPostId = new Dictionary<string, List<FieldModel>>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < ids.Count; i += 500)
            {
                var chunk = ids.Skip(i).Take(500).ToList();
                // Parameter names restart at @id0 for each batch, and each batch builds its own
                // command, so the names never clash.
                var placeholders = string.Join(",", chunk.Select((_, idx) => "@id" + idx));

                var sql = "SELECT post_id, meta_key, meta_value FROM `" + SqlTablePrefix + "postmeta`\n" +
                          "WHERE post_id IN (" + placeholders + ") AND meta_key NOT LIKE '\\\\_%' ESCAPE '\\\\'";

                using (var conn = OpenConnection())
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    for (var idx = 0; idx < chunk.Count; idx++)
                        cmd.Parameters.AddWithValue("@id" + idx, int.Parse(chunk[idx]));

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var postId = reader.GetInt32("post_id").ToString();
                            var key = reader.GetString("meta_key");
                            var value = reader.IsDBNull(reader.GetOrdinal("meta_value")) ? "" : reader.GetString("meta_value");

                            if (!byPostId.TryGetValue(postId, out var fields))
                            {
                                fields = new List<FieldModel>();
                                byPostId[postId] = fields;
                            }

                            fields.Add(new FieldModel
                            {
                                ItemId = postId,
                                FieldName = key,
                                Name = key,
                                Value = value,
                                Language = "en"
                            });
                        }
                    }
                }
            }

            // Posts with no meta rows are left as they were.
            foreach (var post in posts)
            {
                if (byPostId.TryGetValue(post.Id, out var fields))
                    post.FieldsList.AddRange(fields);
            }
        }

        /// <summary>
        /// Accepts only positive integer ids: "42" gives 42, while "0", "-3", "abc", "type:page",
        /// the root id and load-more ids all give false with postId set to 0.
        /// </summary>
        private static bool TryGetWordPressPostId(string id, out int postId)
        {
            postId = 0;
            if (string.IsNullOrWhiteSpace(id))
                return false;
            if (string.Equals(id, RootId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (id.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                return false;
            if (id.StartsWith(LoadMoreNodeIdPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            return int.TryParse(id, out postId) && postId > 0;
        }

        /// <summary>
        /// Reads one post row, selecting every column that PostTableColumns names, because
        /// ReadDbValue looks each one up by name. If no row matches, nothing is added.
        /// </summary>
        private void HydratePostTableColumns(BaseModel baseModel, int postId)
        {
            var sql = "SELECT post_title, post_name, post_type, post_status, post_date, post_date_gmt,\n" +
                      "post_content, post_modified, post_modified_gmt, post_mime_type, guid\n" +
                      "FROM `" + SqlTablePrefix + "posts` WHERE ID = @postId";

            using (var conn = OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@postId", postId);

                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return;

                    foreach (var column in ContentTypeInformationDTO.PostTableColumns)
                    {
                        AddFieldFromReader(baseModel, column, reader);
                    }

                    // The mime type and guid are added as extra fields after the core columns, and
                    // only when they are not NULL.
                    if (!reader.IsDBNull(reader.GetOrdinal("post_mime_type")))
                        AddField(baseModel, "post_mime_type", reader.GetString("post_mime_type"));

                    if (!reader.IsDBNull(reader.GetOrdinal("guid")))
                    {
                        var guid = reader.GetString("guid");
                        AddField(baseModel, "guid", guid);
                        try
                        {
                            // The path part of the guid becomes relative_path; for example, a guid
                            // ending in "/wp-content/uploads/a.jpg" gives that path. A guid that
                            // is not an absolute URI throws, and then only relative_path is left
                            // out.
                            AddField(baseModel, "relative_path", new Uri(guid).LocalPath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one field for a core column, converting the value with ReadDbValue; the model's
        /// FieldsList must not be null.
        /// </summary>
        private static void AddFieldFromReader(BaseModel model, FieldTypeInformationDTO column,
            MySqlDataReader reader)
        {
            var value = ReadDbValue(column, reader);
            model.FieldsList.Add(new FieldModel
            {
                ItemId = model.Id,
                FieldName = column.Name,
                Name = column.Name,
                Value = value,
                Language = "en"
            });
        }

        /// <summary>
        /// Appends the post's meta rows in the order MySQL returns them, with the same
        /// underscore-prefix exclusion as the other meta queries. A NULL meta_value becomes an
        /// empty string.
        /// </summary>
        private void HydrateCustomFields(BaseModel baseModel)
        {
            if (baseModel.FieldsList == null)
                baseModel.FieldsList = new List<FieldModel>();

            // Checked again so the method also works when called on its own; non-post ids keep
            // their list but get no rows.
            if (!TryGetWordPressPostId(baseModel.Id, out var postId))
                return;

            var sql = "SELECT meta_key, meta_value FROM `" + SqlTablePrefix + "postmeta`\n" +
                      "WHERE post_id = @postId AND meta_key NOT LIKE '\\\\_%' ESCAPE '\\\\'";

            using (var conn = OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@postId", postId);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        baseModel.FieldsList.Add(new FieldModel
                        {
                            ItemId = baseModel.Id,
                            FieldName = reader.GetString("meta_key"),
                            Name = reader.GetString("meta_key"),
                            Value = reader.IsDBNull(reader.GetOrdinal("meta_value")) ? "" : reader.GetString("meta_value"),
                            Language = "en"
                        });
                    }
                }
            }
        }

        private static void AddField(WordpressModel model, string name, string value)
        {
            if (model == null)
                return;

            model.FieldsList.Add(new FieldModel
            {
                ItemId = model.Id,
                FieldName = name,
                Name = name,
                Value = value ?? "",
                Language = "en"
            });
        }

        /// <summary>
        /// Used when the static type is BaseModel, as in HydratePostTableColumns. Unlike the
        /// WordpressModel overload, it creates FieldsList if it is missing.
        /// </summary>
        private static void AddField(BaseModel model, string name, string value)
        {
            if (model == null)
                return;

            if (model.FieldsList == null)
                model.FieldsList = new List<FieldModel>();

            model.FieldsList.Add(new FieldModel
            {
                ItemId = model.Id,
                FieldName = name,
                Name = name,
                Value = value ?? "",
                Language = "en"
            });
        }

        /// <summary>
        /// Turns a column into text: NULL gives "", a date gives the round-trip ISO 8601 form such
        /// as "2021-03-04T05:06:07.0000000", an int gives its decimal digits, and any other type is
        /// read as a string.
        /// </summary>
        private static string ReadDbValue(FieldTypeInformationDTO column, MySqlDataReader reader)
        {
            var ordinal = reader.GetOrdinal(column.Name);
            if (reader.IsDBNull(ordinal))
                return "";

            switch (column.Type)
            {
                case FieldType.Date:
                    return reader.GetDateTime(ordinal).ToString("o");
                case FieldType.Int:
                    return reader.GetInt32(ordinal).ToString();
                default:
                    return reader.GetString(ordinal);
            }
        }

        /// <summary>
        /// Sets the session charset and collation on a connection that is already open; a null or
        /// unopened connection is left untouched.
        /// </summary>
        public static void ApplyUtf8Session(MySqlConnection connection)
        {
            if (connection == null || connection.State != System.Data.ConnectionState.Open)
                return;

            using (var cmd = new MySqlCommand(Utf8SessionSql, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Unlike the synchronous version, this checks only for null, so the caller must pass an
        /// open connection.
        /// </summary>
        public static async Task ApplyUtf8SessionAsync(MySqlConnection connection, CancellationToken cancellationToken = default)
        {
            if (connection == null)
                return;

            using (var cmd = new MySqlCommand(Utf8SessionSql, connection))
            {
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Every query gets a new connection, and the caller owns it and disposes it with using. A
        /// charset already in the connection string is kept, and utf8mb4 is added only when none is
        /// given; the session command then runs so strings are read as utf8mb4.
        /// </summary>
        private MySqlConnection OpenConnection()
        {
            // A blank connection string fails here before any query, with a clear message instead
            // of a driver error.
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new InvalidOperationException("WordPress connection string is not set.");

            var builder = new MySqlConnectionStringBuilder(ConnectionString);
            if (string.IsNullOrWhiteSpace(builder.CharacterSet))
                builder.CharacterSet = "utf8mb4";

            var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            ApplyUtf8Session(connection);
            return connection;
        }

        /// <summary>
        /// Copies every WordpressModel from this instance's id map into the static map, replacing
        /// what was there, so the static methods see the latest build.
        /// </summary>
        private void SyncLegacyStaticMaps()
        {
            LegacyItemsByKey.Clear();
            foreach (var pair in AllItemsByKey)
            {
                if (pair.Value is WordpressModel wp)
                    LegacyItemsByKey[pair.Key] = wp;
            }
        }

        /// <summary>
        /// The one instance behind every static legacy method; its tree is built on the first read
        /// of AllItems.
        /// </summary>
        internal static readonly WordpressRepository LegacyDefault = new WordpressRepository();

        /// <summary>
        /// Static and shared by every instance, keyed case-insensitive; it is filled only by
        /// SyncLegacyStaticMaps and cleared by ReInit.
        /// </summary>
        private static readonly Dictionary<string, WordpressModel> LegacyItemsByKey = new Dictionary<string, WordpressModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive, so "type:Page" and "type:page" find the same node.
        /// </summary>
        public Dictionary<string, BaseModel> AllItemsByKey { get; } = new Dictionary<string, BaseModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a parent id to its children in build order; the key "" holds items with a null
        /// ParentId.
        /// </summary>
        private Dictionary<string, List<BaseModel>> _allParentsByKey = new Dictionary<string, List<BaseModel>>(StringComparer.OrdinalIgnoreCase);

        public string TablePrefix { get; set; } = DefaultTablePrefix;

        /// <summary>
        /// Backticks are doubled so the prefix stays inside the backtick-quoted table name; for
        /// example, "wp`x" becomes "wp``x". A null prefix becomes empty, so the tables are just
        /// "posts" and "postmeta".
        /// </summary>
        private string SqlTablePrefix => (TablePrefix ?? "").Replace("`", "``");

        /// <summary>
        /// WordPress core post types never exposed as trees/imports (not user-selectable content types).
        /// </summary>
        private static readonly HashSet<string> ExcludedPostTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "revision",
            "nav_menu_item",
            "custom_css",
            "customize_changeset",
            "wp_navigation",
            "oembed_cache"
        };

        /// <summary>
        /// Items under an import root: its direct children, or all its descendants when <paramref name="recursive"/> is set.
        /// </summary>
        private static List<BaseModel> GetItemsInImportScopeCore(
            string rootNodeId,
            bool recursive,
            IReadOnlyList<BaseModel> all)
        {
            // A missing root, or no items, gives an empty list. The root item itself is never
            // included, only items below it.
            if (string.IsNullOrEmpty(rootNodeId) || all == null || all.Count == 0)
                return new List<BaseModel>();

            if (!recursive)
            {
                return all.Where(i => string.Equals(i.ParentId, rootNodeId, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Items without a ParentId cannot be anyone's child, so they are left out of the
            // parent map.
            var byParent = all.Where(i => !string.IsNullOrEmpty(i.ParentId))
                .GroupBy(i => i.ParentId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            var descendantIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddDescendants(string pid)
            {
                if (!byParent.TryGetValue(pid, out var kids))
                    return;
                foreach (var k in kids)
                {
                    if (string.IsNullOrEmpty(k.Id))
                        continue;
                    // The set stops the walk from revisiting an id, so a cycle in ParentId links
                    // cannot loop forever.
                    if (descendantIds.Add(k.Id))
                        AddDescendants(k.Id);
                }
            }

            AddDescendants(rootNodeId);

            // Filters the original list, so results keep the order of all rather than the order of
            // the walk.
            return all.Where(i => !string.IsNullOrEmpty(i.Id) && descendantIds.Contains(i.Id)).ToList();
        }
    }
}
