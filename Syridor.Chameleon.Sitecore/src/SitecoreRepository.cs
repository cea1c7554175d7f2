/*
 * Loads every item of a Sitecore-style SQL database into memory and answers tree, URL, media,
 * rendering, language and statistics queries from that snapshot. The AllItems getter runs the load
 * on first use: GetAllItems reads the Items table, then InitAllItems builds the id index, the
 * parent-to-children map, each item's FullUrl and Children, and LoadSupplementalData adds id
 * paths, per-language item sets and rendering usage sets. Most query methods read only those
 * caches, while field, blob, rendering-detail and template-field lookups open a fresh connection
 * per call through WithNewConnection. Setting a different ConnectionString calls ReInit, which
 * rebuilds the caches and clears the node statistics; those are computed lazily into a static map
 * guarded by _statsLock.
 */
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Data.SqlClient;
using System;
using Syridor.Chameleon.Sitecore.Models;

namespace Syridor.Chameleon.Sitecore
{
    /// <summary>
    /// The item list, templates map, node statistics and both locks are static, so every instance
    /// shares one loaded snapshot. The lookup maps built from that snapshot (AllItemsByKey, the
    /// child map, the path, language and rendering sets, and the URL map) belong to each instance.
    /// </summary>
    public class SitecoreRepository : BaseRepository
    {
        /// <summary>
        /// An empty, case-insensitive map returned through FieldTypeAliases, so this repository
        /// adds no field type aliases of its own.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> SitecoreFieldTypeAliases =
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Guards the lazy load in the AllItems getter and the cache swap in ReInit. Monitor locks
        /// are reentrant, so InitAllItems can read AllItems while this lock is already held.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// Null or empty both mean not loaded: the AllItems getter reloads from the database
        /// whenever it finds either state.
        /// </summary>
        private static List<BaseModel>? _allItems = null;
        /// <summary>
        /// Statistics cache keyed by item id. CalculateNodeStats and CalculateNodeStatsInternal
        /// fill it, and the statistics methods read it under _statsLock.
        /// </summary>
        private static Dictionary<string, StatsObject> _nodeStats = new Dictionary<string, StatsObject>();

        /// <summary>
        /// A ParentId equal to this value ends a parent climb the same way a null or empty ParentId
        /// does, both in path building and in the root-item fallbacks.
        /// </summary>
        private static readonly Guid rootId = new Guid("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// Its children are the candidates for GetSitesByHeuristic, and its subtree is what
        /// GetContentItemsForExport walks; the placeholder tree also uses it as the Content folder
        /// id.
        /// </summary>
        private static readonly Guid contentRootId = new Guid("0DE95AE4-41AB-4D01-9EB0-67441B7C2450");
        /// <summary>Sitecore master root item id (11111111-1111-1111-1111-111111111111) normalized; sites and trees descend from this.</summary>
        private static readonly string SitecoreRootNorm = NormalizeId("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// Ids given to the placeholder folders that are returned when there is no connection
        /// string or the load fails.
        /// </summary>
        private static readonly Guid mediaLibraryId = new Guid("3D6658D8-A0BF-4E75-B3E2-D050FABCF4E1");
        private static readonly Guid templatesId = new Guid("3C1715FE-6A13-4FCF-845F-DE308BA9741D");
        private static Dictionary<string, BaseModel> _templates = new Dictionary<string, BaseModel>();
        /// <summary>
        /// Field ids whose values hold layout XML. The first is read from SharedFields and the
        /// second from VersionedFields, in both rendering lookups and usage counts.
        /// </summary>
        private static readonly Guid RenderingsFieldId = new Guid("F1A1FE9E-A60C-4DDB-A3A0-BB5B29FE732E");
        private static readonly Guid FinalRenderingsFieldId = new Guid("04BF00DB-F5FB-41F7-8AB7-22408372A981");
        /// <summary>
        /// Field id read from SharedFields by GetTemplateFieldType to find a template field's type.
        /// </summary>
        private static readonly Guid TemplateFieldTypeId = new Guid("AB162CC0-DC80-4ABF-8871-998EE5D7BA32");
        /// <summary>
        /// A pseudo id that callers put in an excluded set to mean all detached items.
        /// IsItemExcludedByPath then excludes any detached item, and the detached count and
        /// detached export return nothing.
        /// </summary>
        public const string GhostRootId = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
        /// <summary>
        /// Set only through ConnectionString. An empty value makes GetAllItems return placeholder
        /// items and switches off the database lookups that check for it.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Guards _nodeStats. ReInit takes it before lockObj, and so does any statistics path that
        /// goes on to read AllItems.
        /// </summary>
        private static readonly object _statsLock = new object();
        /// <summary>
        /// Maps each lowercased, trimmed FullUrl to its item. It stays null until AllUrls first
        /// builds it, and ReInit resets it to null.
        /// </summary>
        private Dictionary<string, BaseModel> _allUrls;
        /// <summary>
        /// Loads on demand. The first read that finds a null or empty list runs GetAllItems and
        /// then InitAllItems under lockObj and records the total time in BaseRepository.LoadedInMs.
        /// Later reads return the same list.
        /// </summary>
        public override List<BaseModel> AllItems
        {
            get
            {
                lock (lockObj)
                {
                    if (_allItems == null || _allItems.Count == 0)
                    {
                        lock (lockObj)
                        {
                            if (_allItems == null || _allItems.Count == 0)
                            {
                                var totalSw = System.Diagnostics.Stopwatch.StartNew();
                                using (Shared.Utils.RepositoryTiming.Scope("GetAllItems", "Sitecore"))
                                    _allItems = GetAllItems();
                                // InitAllItems reads AllItems again. GetAllItems always returns at
                                // least one item (the added Root or the placeholders), so that
                                // read returns the list instead of loading a second time.
                                using (Shared.Utils.RepositoryTiming.Scope("InitAllItems", "Sitecore"))
                                    InitAllItems();
                                totalSw.Stop();
                                BaseRepository.LoadedInMs = totalSw.ElapsedMilliseconds;
                                Shared.Utils.RepositoryTiming.Record("AllItems_Total", "Sitecore", totalSw.ElapsedMilliseconds, _allItems?.Count.ToString());
                            }
                        }
                    }
                    return _allItems!;
                }
            }
            // Replaces the list without rebuilding AllItemsByKey, the child map or the path,
            // language and rendering maps, so InitAllItems has to run for those to match.
            // Assigning null or an empty list makes the next read reload from the database.
            set
            {
                _allItems = value;
            }
        }

        protected override IReadOnlyDictionary<string, string> FieldTypeAliases => SitecoreFieldTypeAliases;

        /// <summary>
        /// Maps each item id to its item, keyed by the id string exactly as loaded. When ids
        /// repeat, InitAllItems keeps the first.
        /// </summary>
        public Dictionary<string, BaseModel> AllItemsByKey = new Dictionary<string, BaseModel>();

        /// <summary>
        /// Maps each parent id to its direct children, in AllItems order. Items with no ParentId
        /// appear in no list.
        /// </summary>
        public Dictionary<string, List<BaseModel>> _allParentsByKey = new Dictionary<string, List<BaseModel>>();

        /// <summary>Maps item id -> path string "|id1|id2|...|idN|" from root to item. For O(1) exclusion check.</summary>
        private Dictionary<string, string> _idPathByItemId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Item IDs that have at least one VersionedFields row (language version exists).</summary>
        private Dictionary<string, HashSet<string>> _itemIdsByLanguage = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Rendering item id -> set of item IDs that use it (from SharedFields/VersionedFields Renderings).</summary>
        private Dictionary<string, HashSet<string>> _itemIdsByRenderingId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scratch set of ids already counted. CalculateNodeStats clears it at the start of each
        /// uncached calculation.
        /// </summary>
        private HashSet<string> _visitedNodeIds = new HashSet<string>();

        /// <summary>
        /// Does no work. Loading starts when ConnectionString is set to a new value, which runs
        /// ReInit, or on the first AllItems read.
        /// </summary>
        public SitecoreRepository()
        {
        }

        public override string ConnectionString
        {
            get
            {
                return _connectionString;
            }
            set
            {
                // Only a changed value reloads, so assigning the same string again keeps every
                // cache.
                if (value != this._connectionString)
                {
                    this._connectionString = value;
                    this.ReInit();
                }
            }
        }

        /// <summary>
        /// Rebuilds everything for the current connection string: it replaces each cache while
        /// holding both locks, clears the statistics, then runs InitAllItems, which reloads the
        /// items.
        /// </summary>
        public void ReInit()
        {
            // Readers wait on the same lock as the load while the caches are replaced. The stats
            // lock is taken first, as the statistics code takes it before it reads AllItems.
            lock (_statsLock)
            lock (lockObj)
            {
                // This is an empty list, not null. InitAllItems' first read of AllItems therefore
                // treats it as unloaded, reloads the items and runs a nested InitAllItems, and
                // only then does the outer call continue over the same list. The ContainsKey and
                // Any checks in InitAllItems keep that second pass from adding duplicates.
                _allItems = new List<BaseModel>();

                this._allParentsByKey = new Dictionary<string, List<BaseModel>>();

                // Null makes the next AllUrls access recalculate from the reloaded items.
                this._allUrls = null;

                _templates = new Dictionary<string, BaseModel>();

                this.AllItemsByKey = new Dictionary<string, BaseModel>();

                this._idPathByItemId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                this._itemIdsByLanguage = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                this._itemIdsByRenderingId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

                // The statistics were computed over the old tree, so they are dropped before the
                // reload.
                ResetStatistics();
                this.InitAllItems();
            }
        }

        public override void Init()
        {
            lock (lockObj)
            {
                // Reading AllUrls forces the item load, the index build and the URL map now rather
                // than on the first request.
                var items = this.AllUrls;
            }
        }

        /// <summary>
        /// An item counts as media when any of its loaded fields has the Name "blob" in any letter
        /// case. Fields are loaded first when the list is null or empty.
        /// </summary>
        public override bool IsMediaItem(BaseModel item)
        {
            if (item.Fields == null || item.Fields.Count == 0)
            {
                item.LoadFields(this);
            }

            return item.Fields.Any(f => f.Name.ToLower() == "blob");
        }

        /// <summary>
        /// FromStringCommand gives a field's Name and FieldName the same value, so this finds the
        /// field IsMediaItem matched. The value must be a GUID string: Guid.Parse throws otherwise.
        /// That error, or a missing field, reaches the caller, and TryGetMediaBytesForRelativeUrl
        /// turns it into false.
        /// </summary>
        public override byte[] GetMediaItemBlob(BaseModel item)
        {
            try
            {
                if (item.Fields == null || item.Fields.Count == 0)
                {
                    item.LoadFields(this);
                }

                var blobId = item.Fields.FirstOrDefault(f => f.FieldName.ToLower() == "blob")?.Value;
                if (blobId == null)
                {
                    throw new InvalidOperationException("Item with this blob id is not found.");
                }

                return ReadFile(Guid.Parse(blobId));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A blob can be stored across several rows. This joins the Data column of every row with
        /// the given BlobId in [Index] order: rows with 3 and then 2 bytes give a 5-byte array. No
        /// matching row gives null, and connection or query errors come back wrapped by
        /// WithNewConnection.
        /// </summary>
        public byte[] ReadFile(Guid blobId)
        {
            byte[] result = null;
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT Data, [Index] FROM Blobs WHERE BlobId = @blobId ORDER BY [Index]";
                cmd.Parameters.AddWithValue("blobId", blobId);

                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataSet dataSet = new DataSet();

                adapter.Fill(dataSet);

                var dataList = new List<byte>();
                if (dataSet.Tables.Count > 0
                    && dataSet.Tables[0].Rows.Count > 0
                    && dataSet.Tables[0].Rows[0].ItemArray.Count() > 0)
                {
                    foreach (DataRow rw in dataSet.Tables[0].Rows)
                    {
                        dataList.AddRange(rw[0] as byte[]);
                    }

                    result = dataList.ToArray();
                }
            });
            return result;
        }

        /// <summary>Resolves /-/media/ (and similar) using Sitecore AllUrls/AllItems, then media blob.</summary>
        public override bool TryGetMediaBytesForRelativeUrl(string relativeUrl, BaseModel contextItem, out byte[] bytes, out string mimeType, out string fileNameWithoutExtension, out string resolvedSourceUrl)
        {
            // Every out value starts empty, so each false return still leaves all of them defined.
            bytes = null;
            mimeType = "";
            fileNameWithoutExtension = "";
            resolvedSourceUrl = "";
            if (string.IsNullOrWhiteSpace(relativeUrl))
            {
                return false;
            }

            var trimmed = relativeUrl.Trim();
            // Absolute, protocol-relative and data: URLs are not resolved against the local tree.
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("//", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var lookup = trimmed;
            // The query string is dropped before lookup, so "/a/b.jpg?w=10" and "/a/b.jpg" resolve
            // alike. resolvedSourceUrl reports the shortened form.
            var q = lookup.IndexOf('?', StringComparison.Ordinal);
            if (q >= 0)
            {
                lookup = lookup.Substring(0, q);
            }

            resolvedSourceUrl = lookup;
            // LocateItemByUrl tries an exact FullUrl match first and then a suffix match in either
            // direction.
            var target = LocateItemByUrl(lookup);
            // This runs only when that lookup found nothing and the path starts with /-/media/.
            // The second non-empty segment, cut at its first dot, is parsed as a GUID and looked
            // up in AllItemsByKey in lowercase hyphenated form.
            if (target == null && lookup.StartsWith("/-/media/", StringComparison.OrdinalIgnoreCase))
            {
                var segments = lookup.TrimStart('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length >= 2)
                {
                    var idPart = segments[1];
                    var dot = idPart.IndexOf('.');
                    if (dot > 0)
                    {
                        idPart = idPart.Substring(0, dot);
                    }

                    if (Guid.TryParse(idPart, out var g) && AllItemsByKey.TryGetValue(g.ToString(), out var byId))
                    {
                        target = byId;
                    }
                }
            }

            // Items that are not media fail here, before any blob query is made.
            if (target == null || !IsMediaItem(target))
            {
                return false;
            }

            // Any failure while reading the blob, including a missing or non-GUID blob field,
            // gives false instead of an exception.
            try
            {
                bytes = GetMediaItemBlob(target);
            }
            catch
            {
                return false;
            }

            // ReadFile returns null when no rows exist, and that case is treated as not found.
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            // The item name supplies both outputs: "logo.png" gives the file name "logo" and the
            // extension ".png" for the MIME guess. A name with no base part, such as ".png", falls
            // back to "image".
            var name = target.Name ?? "image";
            fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(name);
            if (string.IsNullOrEmpty(fileNameWithoutExtension))
            {
                fileNameWithoutExtension = "image";
            }

            var ext = System.IO.Path.GetExtension(name);
            mimeType = Shared.Utils.MediaExtensionRegistry.GuessImageMimeFromExtension(ext);
            return true;
        }

        /// <summary>
        /// Built on the first read and kept until ReInit sets it back to null. There is no lock
        /// here, and the first read also triggers the item load.
        /// </summary>
        public Dictionary<string, BaseModel> AllUrls
        {
            get
            {
                if (this._allUrls == null)
                {
                    this._allUrls = CalculateUrls();
                }

                return this._allUrls;
            }
        }

        /// <summary>
        /// Keys are FullUrl lowercased and trimmed. When two items share a URL, for example
        /// same-named siblings, the first in AllItems order keeps the key, and the other cannot be
        /// reached by an exact match.
        /// </summary>
        private Dictionary<string, BaseModel> CalculateUrls()
        {
            var result = new Dictionary<string, BaseModel>();
            var items = this.AllItems;

            foreach (var item in items)
            {
                if (item.FullUrl != null)
                {
                    var key = item.FullUrl.ToLower().Trim();
                    if (!result.ContainsKey(key))
                    {
                        result.Add(key, item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Opens a new connection for each call and disposes it once the callback returns. Any
        /// exception, including one thrown by the callback, is rethrown as a plain Exception whose
        /// InnerException is the original, so callers that catch receive the wrapper.
        /// </summary>
        public void WithNewConnection(Action<SqlConnection> command)
        {
            try
            {
                using (var connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();
                    command(connection);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error executing database command.", ex);
            }
        }

        /// <summary>
        /// Runs a query and maps each row of the first result table to T. BaseModel and FieldModel
        /// are filled from named columns, and optional columns are read only when they exist and
        /// are not DBNull. Any other T gets a default instance per row, so only the row count
        /// carries over. Errors are logged and rethrown.
        /// </summary>
        private List<T> FromStringCommand<T>(string command, params SqlParameter[] parameters) where T : class
        {
            var result = new List<T>();
            try
            {
                this.WithNewConnection(con =>
                {
                    var cmd = con.CreateCommand();
                    parameters.ToList().ForEach(p => { cmd.Parameters.Add(p); });
                    cmd.CommandText = command;
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    DataSet dataSet = new DataSet();

                    adapter.Fill(dataSet);
                    if (dataSet.Tables.Count > 0)
                    {
                        if (dataSet.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow rw in dataSet.Tables[0].Rows)
                            {
                                T model;
                                if (typeof(T) == typeof(BaseModel))
                                {
                                    model = new BaseModel(null) as T;
                                    var baseModelInstance = model as BaseModel;
                                    
                                    // Id and Name are read without checks, so every query mapped
                                    // to BaseModel must return both columns.
                                    baseModelInstance!.Id = rw["Id"].ToString();
                                    baseModelInstance.Name = rw["Name"].ToString();
                                    if (rw.Table.Columns.Contains("ParentId") && rw["ParentId"] != DBNull.Value)
                                        baseModelInstance.ParentId = rw["ParentId"].ToString();
                                    // TemplateName also decides Type below: a missing column or a
                                    // null template name gives Type "Folder".
                                    if (rw.Table.Columns.Contains("TemplateName") && rw["TemplateName"] != DBNull.Value)
                                        baseModelInstance.TemplateName = rw["TemplateName"].ToString();
                                    if (rw.Table.Columns.Contains("TemplateId") && rw["TemplateId"] != DBNull.Value)
                                        baseModelInstance.TemplateId = rw["TemplateId"].ToString();

                                    // Set Type from TemplateName
                                    baseModelInstance.Type = baseModelInstance.TemplateName ?? "Folder";
                                }
                                else if (typeof(T) == typeof(FieldModel))
                                {
                                    // Create FieldModel instance directly
                                    model = new FieldModel() as T;
                                    var fieldInstance = model as FieldModel;
                                    
                                    fieldInstance!.Id = rw["Id"].ToString();
                                    if (rw.Table.Columns.Contains("ItemId") && rw["ItemId"] != DBNull.Value)
                                        fieldInstance.ItemId = rw["ItemId"].ToString();
                                    if (rw.Table.Columns.Contains("Language") && rw["Language"] != DBNull.Value)
                                        fieldInstance.Language = rw["Language"].ToString();
                                    if (rw.Table.Columns.Contains("Value") && rw["Value"] != DBNull.Value)
                                        fieldInstance.Value = rw["Value"].ToString();
                                    if (rw.Table.Columns.Contains("FieldName") && rw["FieldName"] != DBNull.Value)
                                    {
                                        // Name and FieldName get the same value, so a lookup by
                                        // either property finds the field.
                                        fieldInstance.Name = rw["FieldName"].ToString();
                                        fieldInstance.FieldName = rw["FieldName"].ToString();
                                    }
                                }
                                else
                                {
                                    // For other types, try to use Activator.CreateInstance
                                    model = Activator.CreateInstance<T>();
                                }

                                result.Add(model);
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in FromStringCommand: {ex.Message}");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads every item together with its template's name and id through a self-join on Items.
        /// The ORDER BY ParentId, Name clause fixes the order of AllItems and of each child list.
        /// With no connection string, or on any error, it returns CreatePlaceholderItems instead,
        /// so the result is never empty.
        /// </summary>
        private List<BaseModel> GetAllItems()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var allItems = new List<BaseModel>();
            try
            {
                if (string.IsNullOrEmpty(ConnectionString))
                {
                    // Return some sample data for demonstration
                    var placeholder = CreatePlaceholderItems();
                    sw.Stop();
                    Shared.Utils.RepositoryTiming.Record("GetAllItems_Placeholder", "Sitecore", sw.ElapsedMilliseconds);
                    return placeholder;
                }

                var command = @"SELECT 
                    i1.Id as Id,
                    i1.Name as Name, 
                    i1.ParentId as ParentId,
                    i2.Name as TemplateName,
                    i2.Id as TemplateId
                    from Items i1
                    INNER JOIN Items i2 
                    ON i1.TemplateID = i2.ID
                    order by i1.ParentId, i1.Name";

                allItems = FromStringCommand<BaseModel>(command);
                // Adds a Root item whose id matches SitecoreRootNorm. Database items whose
                // ParentId is that id sit under it, and IsItemDetached treats every item whose
                // path misses it as detached. A null ParentId also makes it a top-level node for
                // CalculateAllStatistics.
                allItems.Add(new Shared.Models.BaseModel(null) { Name = "Root", Id = "11111111-1111-1111-1111-111111111111", TemplateName = "Sitecore Root", ParentId = null });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting Sitecore items: {ex.Message}");
                // Return placeholder data when database is not available
                allItems = CreatePlaceholderItems();
            }

            sw.Stop();
            // A run that takes under one millisecond is not recorded.
            if (sw.ElapsedMilliseconds > 0)
                Shared.Utils.RepositoryTiming.Record("GetAllItems", "Sitecore", sw.ElapsedMilliseconds, allItems?.Count.ToString());
            
            return allItems;
        }

        /// <summary>
        /// Builds a small fixed tree: three folders without parents, a Home page under Content and
        /// an About Us page under Home, giving FullUrl "/Content/Home/About Us". Home and About Us
        /// get new GUIDs on each call. None of these items reaches the SitecoreRootNorm id, so
        /// IsItemDetached reports every one of them as detached.
        /// </summary>
        private List<BaseModel> CreatePlaceholderItems()
        {
            var placeholderItems = new List<BaseModel>();
            
            // Root content item
            var contentRoot = new BaseModel(null)
            {
                Id = contentRootId.ToString(),
                Name = "Content",
                Type = "Folder",
                HasChildren = true
            };
            placeholderItems.Add(contentRoot);

            // Media library item
            var mediaLibrary = new BaseModel(null)
            {
                Id = mediaLibraryId.ToString(),
                Name = "Media Library",
                Type = "Folder",
                HasChildren = true
            };
            placeholderItems.Add(mediaLibrary);

            // Templates item
            var templates = new BaseModel(null)
            {
                Id = templatesId.ToString(),
                Name = "Templates",
                Type = "Folder",
                HasChildren = true
            };
            placeholderItems.Add(templates);

            // Sample pages
            var homePage = new BaseModel(null)
            {
                Id = Guid.NewGuid().ToString(),
                ParentId = contentRootId.ToString(),
                Name = "Home",
                Type = "Page",
                TemplateName = "Page",
                HasChildren = true
            };
            placeholderItems.Add(homePage);

            var aboutPage = new BaseModel(null)
            {
                Id = Guid.NewGuid().ToString(),
                ParentId = homePage.Id,
                Name = "About Us",
                Type = "Page",
                TemplateName = "Page",
                HasChildren = false
            };
            placeholderItems.Add(aboutPage);

            return placeholderItems;
        }

        /// <summary>
        /// Prefers items whose template name contains "Site Root" and whose own name has no
        /// underscore ([_] makes the underscore literal in LIKE). For each one it sets HasChildren
        /// by scanning AllItems. If the query returns nothing or fails, it falls back to items in
        /// AllItems with no ParentId or with one equal to rootId.
        /// </summary>
        public List<BaseModel> GetRootItems()
        {
            try
            {
                var command = @"SELECT 
                    i1.Id as Id,
                    i1.Name as Name, 
                    i2.Name as TemplateName,
                    i2.Id as TemplateId
                    from Items i1
                    INNER JOIN Items i2 
                    ON i1.TemplateID = i2.ID
                    where i2.Name LIKE '%Site Root%' AND i1.Name NOT LIKE '%[_]%' -- skip system templates.
                    order by i1.Name";
                
                var rootItems = FromStringCommand<BaseModel>(command);
                

                // Update children count for each root item
                if (rootItems?.Count > 0)
                {
                    foreach (var site in rootItems)
                    {
                         site.HasChildren = this.AllItems.Any(i => i.ParentId == site.Id);
                    }
                    return rootItems;
                }

                return this.AllItems.Where(i => i.ParentId == null || i.ParentId == string.Empty || i.ParentId == rootId.ToString()).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GetRootItems: {ex.Message}");
                return this.AllItems.Where(i => i.ParentId == null || i.ParentId == string.Empty || i.ParentId == rootId.ToString()).ToList();
            }
        }

        /// <summary>Sites = direct children of /sitecore/content that look like site roots (templates like "…Site", homes, etc.).</summary>
        public List<BaseModel> GetSitesByHeuristic()
        {
            var contentChildren = this.AllItems.Where(i => i.ParentId == contentRootId.ToString()).ToList();
            var filtered = new List<BaseModel>();
            foreach (var candidate in contentChildren)
            {
                var templateName = (candidate.TemplateName ?? "").ToLowerInvariant();
                // A child of the content root passes when it has a child named Home in any case,
                // or when its template name contains "site" in any case, for example a template
                // named "Corporate Site". Passing items get HasChildren refreshed from the child
                // map and are returned sorted by Name.
                var pass = (_allParentsByKey.TryGetValue(candidate.Id, out var children) && children.Any(c => string.Equals(c.Name, "Home", StringComparison.OrdinalIgnoreCase)))
                           || templateName.Contains("site");

                if (pass)
                {
                    candidate.HasChildren = _allParentsByKey.TryGetValue(candidate.Id, out var nested) && nested.Count > 0;
                    filtered.Add(candidate);
                }
            }

            return filtered.OrderBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Makes two passes over AllItems. The first fills AllItemsByKey and the child map; the
        /// second sets FullUrl and Children for each item. LoadSupplementalData then builds the
        /// path, language and rendering maps. This must run after the items load and before any
        /// path, exclusion or child lookup.
        /// </summary>
        public void InitAllItems()
        {
            var loopSw = System.Diagnostics.Stopwatch.StartNew();
            this.AllItemsByKey.Clear();
            this._allParentsByKey.Clear();

            foreach (var item in AllItems)
            {
                try
                {
                    // When ids repeat, the first item keeps the key.
                    if (!this.AllItemsByKey.ContainsKey(item.Id))
                    {
                        this.AllItemsByKey[item.Id] = item;
                    }

                    if (!string.IsNullOrEmpty(item.ParentId))
                    {
                        if (!this._allParentsByKey.ContainsKey(item.ParentId))
                        {
                            this._allParentsByKey[item.ParentId] = new List<BaseModel>();
                        }

                        // Add item if not already present (avoid duplicates if called multiple times)
                        if (!this._allParentsByKey[item.ParentId].Any(c => c.Id == item.Id))
                        {
                            this._allParentsByKey[item.ParentId].Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing item is logged and skipped, so one bad row does not stop the index
                    // build.
                    Console.WriteLine($"Error initializing item {item.Id}: {ex.Message}");
                }
            }

            foreach (var item in AllItems)
            {
                // Paths climb through AllItemsByKey, so they are built once the loop above has
                // filled it.
                CalculateItemPath(item);
                // Children is rebuilt from the child map and deduplicated by id. Items with no
                // children keep whatever Children and HasChildren they already had.
                if (_allParentsByKey.ContainsKey(item.Id) && _allParentsByKey[item.Id].Count > 0)
                {
                    item.HasChildren = true;
                    var childrenById = new Dictionary<string, BaseModel>();
                    foreach (var child in _allParentsByKey[item.Id])
                        childrenById[child.Id] = child;
                    item.Children = childrenById.Values.ToList();
                }
            }
            loopSw.Stop();
            Shared.Utils.RepositoryTiming.Record("InitAllItems_Loop", "Sitecore", loopSw.ElapsedMilliseconds, AllItems?.Count.ToString());
            // This runs inside the same call, so the supplemental maps are rebuilt every time
            // InitAllItems runs.
            LoadSupplementalData();
        }

        /// <summary>Normalized id for consistent lookup (lowercase, no braces).</summary>
        private static string NormalizeId(string id)
        {
            // Example: "{ABC-12}" becomes "abc-12". Null and empty strings come back unchanged.
            if (string.IsNullOrEmpty(id))
                return id;
            return id.Replace("{", "").Replace("}", "").Trim().ToLowerInvariant();
        }

        /// <summary>Load path per item (O(1) exclusion), item IDs by language (VersionedFields), and rendering usage sets (Renderings XML). Run once in InitAllItems.</summary>
        private void LoadSupplementalData()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // 1) Path lookup: item id -> "|root|...|item|" for O(1) exclusion
            this._idPathByItemId.Clear();
            foreach (var item in AllItems)
            {
                // Climbs from the item to its top ancestor, collecting normalized ids. The climb
                // ends on a repeated id (a parent cycle), a missing parent, an empty ParentId or
                // one equal to rootId. Example: C under B under A, where A has no parent, gives
                // "|a|b|c|".
                var path = new List<string>();
                var current = item;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (current != null && !string.IsNullOrEmpty(current.Id))
                {
                    var normId = NormalizeId(current.Id);
                    if (seen.Contains(normId))
                        break;
                    seen.Add(normId);
                    path.Add(normId);
                    if (string.IsNullOrEmpty(current.ParentId) || current.ParentId == rootId.ToString() || !AllItemsByKey.TryGetValue(current.ParentId, out var parent))
                        break;
                    current = parent;
                }
                path.Reverse();
                // The leading and trailing bars let IsItemExcludedByPath match whole ids as
                // "|id|", so one id cannot match inside a longer one.
                var pathString = "|" + string.Join("|", path) + "|";
                this._idPathByItemId[NormalizeId(item.Id)] = pathString;
            }
            // Without a connection string only the path map is rebuilt; the language and rendering
            // maps keep their current contents.
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                // 2) Item IDs count by language (from VersionedFields.Language)
                this._itemIdsByLanguage.Clear();
                try
                {
                    WithNewConnection(con =>
                    {
                        var cmd = con.CreateCommand();
                        // Each distinct item-and-language pair becomes one set member, so an item
                        // with many versions in one language counts once for that language.
                        cmd.CommandText = "SELECT DISTINCT ItemId, Language FROM VersionedFields WHERE Language IS NOT NULL AND LEN(Language) > 0";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var itemId = NormalizeId(r["ItemId"]?.ToString());
                                var lang = r["Language"]?.ToString()?.Trim();
                                if (!string.IsNullOrEmpty(itemId) && !string.IsNullOrEmpty(lang))
                                {
                                    if (!_itemIdsByLanguage.TryGetValue(lang, out var set))
                                    {
                                        set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        _itemIdsByLanguage[lang] = set;
                                    }
                                    set.Add(itemId);
                                }
                            }
                        }
                    });
                }
                catch (Exception ex) { Console.WriteLine("LoadSupplementalData language: " + ex.Message); }

                // 3) Rendering usage: for each rendering item id, set of item IDs that use it (from XML)
                this._itemIdsByRenderingId.Clear();
                // Each block logs its own failure, so a failed language query still lets the
                // rendering sets load. A failure partway through leaves the map holding the rows
                // read so far.
                try
                {
                    WithNewConnection(con =>
                    {
                        var cmd = con.CreateCommand();
                        // LEN(Value) > 10 skips empty or trivial values before any XML is parsed.
                        cmd.CommandText = "SELECT ItemId, Value FROM SharedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                        cmd.Parameters.AddWithValue("@FieldId", RenderingsFieldId);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var itemId = r["ItemId"]?.ToString();
                                var xml = r["Value"]?.ToString();
                                ProcessRenderingsXmlIntoMap(itemId, xml);
                            }
                        }
                        // Both layout fields feed the same map. An item counts once per rendering
                        // even when both its shared and its versioned XML use that rendering.
                        var cmd2 = con.CreateCommand();
                        cmd2.CommandText = "SELECT ItemId, Value FROM VersionedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                        cmd2.Parameters.AddWithValue("@FieldId", FinalRenderingsFieldId);
                        using (var r = cmd2.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var itemId = r["ItemId"]?.ToString();
                                var xml = r["Value"]?.ToString();
                                ProcessRenderingsXmlIntoMap(itemId, xml);
                            }
                        }
                    });
                }
                catch (Exception ex) { Console.WriteLine("LoadSupplementalData renderings: " + ex.Message); }
            }
            sw.Stop();
            Shared.Utils.RepositoryTiming.Record("LoadSupplementalData", "Sitecore", sw.ElapsedMilliseconds, _idPathByItemId.Count.ToString());
        }

        /// <summary>O(1) check: true if item or any ancestor is in excludedIds. Uses path from loaded data (no SQL).</summary>
        private bool IsItemExcludedByPath(string itemId, HashSet<string> excludedIds)
        {
            // Example: for item c with path "|a|b|c|", an excluded set holding "{B}" normalizes to
            // "b" and matches "|b|", so c is excluded. A null or empty set excludes nothing, and
            // an item with no stored path is never excluded. Each excluded id is normalized again
            // on every call.
            if (excludedIds == null || excludedIds.Count == 0)
                return false;
            if (excludedIds.Contains(GhostRootId) && IsItemDetached(itemId))
                return true;
            var normId = NormalizeId(itemId);
            if (string.IsNullOrEmpty(normId) || !_idPathByItemId.TryGetValue(normId, out var path))
                return false;
            foreach (var exIdRaw in excludedIds)
            {
                var exId = NormalizeId(exIdRaw);
                if (string.IsNullOrEmpty(exId))
                    continue;
                if (path.IndexOf("|" + exId + "|", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>Returns true if the item or any of its ancestors is in the excludedIds set. Uses in-memory path (O(1) per item).</summary>
        public bool IsItemOrDescendantExcluded(string itemId, HashSet<string> excludedIds)
        {
            // Adds no logic of its own; it gives public access to the private path check.
            return IsItemExcludedByPath(itemId, excludedIds);
        }

        /// <summary>True if this item is not under the expected Sitecore master root (/sitecore/...), e.g. orphaned/detached.</summary>
        public bool IsItemDetached(string itemId)
        {
            // Empty or unknown ids are reported as attached because there is no path to check.
            // Otherwise the test is whether the normalized root id appears as a whole segment of
            // the item's path.
            if (string.IsNullOrEmpty(itemId)) return false;
            if (!_idPathByItemId.TryGetValue(NormalizeId(itemId), out var path))
                return false;
            return path.IndexOf("|" + SitecoreRootNorm + "|", StringComparison.OrdinalIgnoreCase) < 0;
        }

        public List<string> GetRootOrphanIds()
        {
            // Each detached path starts at the top of its chain, so its first id is the orphan
            // root. Taking that first id from every detached path yields each chain head once: the
            // paths "|x|" and "|x|y|" both give x. Ids are returned in their loaded spelling and
            // sorted.
            var detachedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _idPathByItemId)
            {
                var path = kv.Value; // "|id1|id2|...|"
                if (path.IndexOf("|" + SitecoreRootNorm + "|", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // Find the first id in path that is not connected to Sitecore root
                var ids = path.Trim('|').Split('|', StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length == 0)
                    continue;
                var rootOrphan = ids[0]; // head of this detached chain
                detachedRoots.Add(rootOrphan);
            }

            var result = new List<string>();
            foreach (var m in AllItems)
            {
                var norm = NormalizeId(m.Id);
                if (detachedRoots.Contains(norm))
                    result.Add(m.Id);
            }

            return result
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>Count of detached items that are not under any of the excluded ids.</summary>
        public int GetDetachedCountExcluding(HashSet<string> excludedIds)
        {
            // Null counts as an empty excluded set. GhostRootId returns 0 at once, because it
            // excludes every detached item.
            var effective = excludedIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (effective.Contains(GhostRootId))
                return 0;
            var count = 0;
            foreach (var item in AllItems)
            {
                if (IsItemDetached(item.Id) && !IsItemExcludedByPath(item.Id, effective))
                    count++;
            }
            return count;
        }

        public List<object> GetSampleItems(int take, HashSet<string> excludedIds)
        {
            // Takes the first take items in AllItems order, which follows the load query's
            // ParentId and Name ordering, with the added Root last when the items came from the
            // database. A take of 0 or less gives an empty list.
            var list = AllItems.Take(take).ToList();
            var result = new List<object>();
            foreach (var i in list)
            {
                var isExcluded = IsItemExcludedByPath(i.Id, excludedIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                // Items with no stored path get an empty string.
                var path = _idPathByItemId.TryGetValue(NormalizeId(i.Id), out var p) ? p : "";
                var displayType = i.TemplateName ?? i.Type ?? "";
                result.Add(new
                {
                    id = i.Id,
                    path = path,
                    name = i.Name,
                    url = i.FullUrl ?? ("/" + i.Name),
                    type = displayType,
                    isExcluded = isExcluded
                });
            }
            return result;
        }

        /// <summary>Counts for dashboard/preset: excludes items under excluded ids. Uses path lookup O(1) per item.</summary>
        public (int TotalItems, int Pages, int Media, int SystemTemplatesData) GetCountsExcluding(HashSet<string> excludedIds)
        {
            // Detached items are never counted. The buckets overlap because each is a substring
            // test on the lowercased type: a type "Media Folder" counts once in TotalItems, once
            // in Media and once in SystemTemplatesData.
            var items = AllItems;
            Func<BaseModel, string> typeOrTemplate = (i) => (i.Type ?? i.TemplateName ?? "").ToLowerInvariant();
            var totalItems = 0;
            var pages = 0;
            var media = 0;
            var systemTemplatesData = 0;
            foreach (var item in items)
            {
                if (IsItemDetached(item.Id))
                    continue;
                if (IsItemExcludedByPath(item.Id, excludedIds))
                    continue;
                totalItems++;
                var tt = typeOrTemplate(item);
                if (tt.Contains("page"))
                    pages++;
                if (tt.Contains("image") || tt.Contains("file") || tt.Contains("video") || tt.Contains("media") || tt.Contains("document"))
                    media++;
                if (tt.Contains("template") || tt.Contains("data") || tt.Contains("folder") || tt.Contains("language") || tt.Contains("workflow"))
                    systemTemplatesData++;
            }
            return (totalItems, pages, media, systemTemplatesData);
        }

        /// <summary>Item counts per language (from VersionedFields), excluding items under excluded ids.</summary>
        public List<(string Name, int ItemCount)> GetItemCountsByLanguageExcluding(HashSet<string> excludedIds)
        {
            var result = new List<(string, int)>();
            // The ids in each set are already normalized. With a null or empty excluded set, each
            // language reports its full set size; languages come in name order.
            foreach (var kv in _itemIdsByLanguage.OrderBy(x => x.Key))
            {
                var count = excludedIds == null || excludedIds.Count == 0
                    ? kv.Value.Count
                    : kv.Value.Count(id => !IsItemExcludedByPath(id, excludedIds));
                result.Add((kv.Key, count));
            }
            return result;
        }

        /// <summary>Rendering usage counts from cached map, excluding items under excluded ids. O(1) per rendering via path lookup.</summary>
        public Dictionary<string, int> GetRenderingUsageCountsExcluding(HashSet<string> excludedIds)
        {
            var usageById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _itemIdsByRenderingId)
            {
                var count = excludedIds == null || excludedIds.Count == 0
                    ? kv.Value.Count
                    : kv.Value.Count(id => !IsItemExcludedByPath(id, excludedIds));
                // A rendering whose every user is excluded is left out of the result rather than
                // reported with zero.
                if (count > 0)
                    usageById[kv.Key] = count;
            }
            return usageById;
        }


        /// <summary>
        /// Builds FullUrl from names, not ids, by climbing parents through AllItemsByKey. Example:
        /// C under B under A, where A has no parent, gives "/A/B/C". A missing parent stops the
        /// climb, so the URL then starts at the highest ancestor found. The set of visited parent
        /// ids stops a parent cycle from looping.
        /// </summary>
        private void CalculateItemPath(BaseModel item)
        {
            if (string.IsNullOrEmpty(item.ParentId) || item.ParentId == rootId.ToString())
            {
                item.FullUrl = "/" + item.Name;
                return;
            }

            var parts = new List<string>();
            var current = item;
            
            var visited = new HashSet<string>();

            while (!string.IsNullOrEmpty(current.ParentId) && current.ParentId != rootId.ToString() && !visited.Contains(current.ParentId))
            {
                visited.Add(current.ParentId);
                if (!this.AllItemsByKey.ContainsKey(current.ParentId))
                {
                    break;
                }

                current = this.AllItemsByKey[current.ParentId];
                parts.Add(current.Name);
            }

            parts.Reverse();
            parts.Add(item.Name);
            item.FullUrl = "/" + string.Join("/", parts);
        }

        public BaseModel? LocateItemByUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // After trying an exact match on the lowercased, trimmed URL, it returns the first
            // enumerated entry where either string ends with the other. Example: "/home" matches a
            // stored "/a/b/home", and so does "/x/a/b/home". When several keys qualify,
            // enumeration order decides which one wins.
            var normalizedUrl = url.ToLower().Trim();
            if (this.AllUrls.ContainsKey(normalizedUrl))
            {
                return this.AllUrls[normalizedUrl];
            }

            // Try partial matches
            foreach (var pair in this.AllUrls)
            {
                if (normalizedUrl.EndsWith(pair.Key) || pair.Key.EndsWith(normalizedUrl))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        public (BaseModel? item, List<BaseModel>? path) GetItemWithPath(string itemId)
        {
            // Unknown or empty ids give (null, null). The lookup uses the exact stored id string.
            // The returned path lists the ancestors from the top down, without the item itself,
            // and a missing parent ends it early.
            if (string.IsNullOrEmpty(itemId) || !AllItemsByKey.TryGetValue(itemId, out var item))
            {
                return (null, null);
            }
            
            var path = new List<BaseModel>();
            var current = item;
            while (!string.IsNullOrEmpty(current.ParentId) && current.ParentId != rootId.ToString())
            {
                if (!AllItemsByKey.TryGetValue(current.ParentId, out var parent))
                {
                    break;
                }
                path.Add(parent);
                current = parent;
            }
            
            path.Reverse();
            return (item, path);
        }

        public List<(BaseModel item, List<BaseModel> path)> SearchItems(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return new List<(BaseModel item, List<BaseModel> path)>();
            }

            // The match is a case-insensitive substring test on Name over every item, and results
            // follow AllItems order. Each hit rebuilds its ancestor list with GetItemWithPath.
            var normalizedQuery = query.Trim().ToLowerInvariant();
            var results = new List<(BaseModel item, List<BaseModel> path)>();

            foreach (var item in AllItems)
            {
                var name = item.Name ?? "";
                if (name.ToLowerInvariant().IndexOf(normalizedQuery) >= 0)
                {
                    var path = GetItemWithPath(item.Id).path;
                    results.Add((item, path ?? new List<BaseModel>()));
                }
            }

            return results;
        }

        /// <summary>
        /// Appends this item's rows from the Fields table, each named after its field definition
        /// item, to the existing Fields list without clearing it; callers load only when the list
        /// is null or empty. It then adds an "Id" field in language "en" if none is present. A
        /// non-GUID Id throws inside the try, is logged, and leaves Fields unchanged.
        /// </summary>
        public override void LoadItemFields(BaseModel baseModel)
        {
            if (baseModel == null || string.IsNullOrEmpty(baseModel.Id))
            {
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var command = @"SELECT 
                    f.Id,
                    ItemId,
                    Language,
                    Value,
                    i2.Name as FieldName
                    from Fields f 
                    INNER JOIN Items i2
                    ON f.FieldId = i2.ID
                    WHERE ItemId = @ItemId";

                var fields = FromStringCommand<FieldModel>(command, new SqlParameter("ItemId", new Guid(baseModel.Id)));
                
                // Ensure Fields list is initialized
                if (baseModel.Fields == null)
                {
                    baseModel.Fields = new List<FieldModel>();
                }

                if (fields != null && fields.Count > 0)
                {
                    baseModel.Fields.AddRange(fields);
                }
                
                // Add the Id field when it is not present yet
                if (!baseModel.Fields.Any(f => f.Name == "Id"))
                {
                    baseModel.Fields.Add(new FieldModel()
                    {
                        Name = "Id",
                        FieldName = "Id",
                        Value = baseModel.Id,
                        Language = "en"
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading fields for item {baseModel.Id}: {ex.Message}");
            }
            finally
            {
                // The elapsed time is recorded whether the load succeeded or failed.
                sw.Stop();
                Shared.Utils.RepositoryTiming.Record("LoadItemFields", "Sitecore", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Gets all item IDs that have renderings configured (single query).
        /// Useful for checking multiple items at once.
        /// </summary>
        public HashSet<string> GetItemIdsWithRenderings()
        {
            // Ids are stored as the reader returns them, not normalized, in a case-insensitive
            // set. The LEN(Value) > 10 filter matches LoadSupplementalData. With no connection
            // string the set is empty; on failure it holds the ids read before the error.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (string.IsNullOrEmpty(ConnectionString))
                {
                    return ids;
                }

                WithNewConnection(con =>
                {
                    // Check SharedFields
                    var cmd = con.CreateCommand();
                    cmd.CommandText = "SELECT DISTINCT ItemId FROM SharedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                    cmd.Parameters.AddWithValue("@FieldId", RenderingsFieldId);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var id = r["ItemId"]?.ToString();
                            if (!string.IsNullOrEmpty(id))
                                ids.Add(id);
                        }
                    }

                    // Check VersionedFields
                    var cmd2 = con.CreateCommand();
                    cmd2.CommandText = "SELECT DISTINCT ItemId FROM VersionedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                    cmd2.Parameters.AddWithValue("@FieldId", FinalRenderingsFieldId);
                    using (var r = cmd2.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var id = r["ItemId"]?.ToString();
                            if (!string.IsNullOrEmpty(id))
                                ids.Add(id);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting item IDs with renderings: {ex.Message}");
            }

            return ids;
        }

        /// <summary>Get renderings for a item id (for preset GetNodeRenderings). Returns (renderings from __Renderings, renderings from one version's __Final renderings).</summary>
        public (List<RenderingInfo> renderings, List<RenderingInfo> finalRenderings) GetNodeRenderings(string itemId)
        {
            var renderings = new List<RenderingInfo>();
            var finalRenderings = new List<RenderingInfo>();
            if (string.IsNullOrEmpty(ConnectionString) || string.IsNullOrEmpty(itemId))
            {
                return (renderings, finalRenderings);
            }

            try
            {
                // A non-GUID itemId throws here and is logged, and both lists come back empty.
                var itemGuid = new Guid(itemId);
                var renderingsXml = GetSharedFieldValue(itemGuid, RenderingsFieldId);
                if (!string.IsNullOrEmpty(renderingsXml))
                {
                    renderings = ParseRenderingsXml(renderingsXml);
                }

                var finalXml = GetVersionedFieldValue(itemGuid, FinalRenderingsFieldId);
                if (!string.IsNullOrEmpty(finalXml))
                {
                    finalRenderings = ParseRenderingsXml(finalXml);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading renderings for item {itemId}: {ex.Message}");
            }

            return (renderings, finalRenderings);
        }

        /// <summary>
        /// Returns null when no row matches, when the value is DBNull, or when anything fails,
        /// since every exception is swallowed; callers cannot tell these cases apart.
        /// </summary>
        private string GetSharedFieldValue(Guid itemId, Guid fieldId)
        {
            string? value = null;
            try
            {
                WithNewConnection(con =>
                {
                    var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                        SELECT TOP 1 Value FROM SharedFields 
                        WHERE ItemId = @ItemId AND FieldId = @FieldId";
                    cmd.Parameters.AddWithValue("@ItemId", itemId);
                    cmd.Parameters.AddWithValue("@FieldId", fieldId);
                    var result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        value = result.ToString();
                    }
                });
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Same contract as GetSharedFieldValue, but against VersionedFields. TOP 1 has no ORDER
        /// BY, so when several languages or versions exist the server chooses which row's value
        /// comes back.
        /// </summary>
        private string GetVersionedFieldValue(Guid itemId, Guid fieldId)
        {
            string? value = null;
            try
            {
                WithNewConnection(con =>
                {
                    var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                        SELECT TOP 1 Value FROM VersionedFields 
                        WHERE ItemId = @ItemId AND FieldId = @FieldId";
                    cmd.Parameters.AddWithValue("@ItemId", itemId);
                    cmd.Parameters.AddWithValue("@FieldId", fieldId);
                    var result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        value = result.ToString();
                    }
                });
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Treats every element named d at any depth as a device and each direct child named r as a
        /// rendering, matching local names so namespaces do not matter. Example: &lt;r&gt;&lt;d
        /// id="{G1}"&gt;&lt;r id="{G2}" ph="main" uid="{G3}"/&gt;&lt;/d&gt;&lt;/r&gt;, with G1 to
        /// G3 valid GUIDs, gives one RenderingInfo with DeviceId G1, Placeholder main and Id {G3}
        /// with its braces kept. Every rendering costs a database call in ResolveRenderingDetails,
        /// and one more in ResolveDataSource when ds is set.
        /// </summary>
        private List<RenderingInfo> ParseRenderingsXml(string xml)
        {
            var renderings = new List<RenderingInfo>();
            if (string.IsNullOrWhiteSpace(xml)) return renderings;

            // Malformed XML is logged and gives an empty list, because parsing fails before any
            // rendering is added.
            try
            {
                var document = XDocument.Parse(xml);
                foreach (var device in document.Descendants().Where(e => e.Name.LocalName == "d"))
                {
                    var deviceId = GetAttribute(device, "id")?.Value?.Trim('{', '}') ?? "";
                    foreach (var rendering in device.Elements().Where(e => e.Name.LocalName == "r"))
                    {
                        var idAttribute = GetAttribute(rendering, "id");
                        var placeholderAttribute = GetAttribute(rendering, "ph");
                        var uidAttribute = GetAttribute(rendering, "uid");
                        var dataSourceAttribute = GetAttribute(rendering, "ds");
                        // An r element without a GUID id is skipped.
                        if (idAttribute == null)
                            continue;

                        var refId = ParseGuidFromAttribute(idAttribute.Value);
                        if (string.IsNullOrEmpty(refId))
                            continue;

                        var model = ResolveRenderingDetails(refId);
                        model.Placeholder = placeholderAttribute?.Value ?? "";
                        // When present, the uid attribute replaces the rendering item id that
                        // ResolveRenderingDetails set, so the definition id stays in Id only when
                        // uid is absent.
                        model.Id = uidAttribute?.Value ?? refId;
                        model.DeviceId = deviceId;
                        var dsValue = dataSourceAttribute?.Value?.Trim();
                        if (!string.IsNullOrEmpty(dsValue))
                        {
                            model.DataSourceId = dsValue;
                            model.DataSourceName = ResolveDataSource(dsValue);
                        }

                        renderings.Add(model);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing renderings XML: {ex.Message}");
            }

            return renderings;
        }

        /// <summary>Finds an attribute by local name, ignoring namespaces.</summary>
        private static XAttribute? GetAttribute(XElement element, string localName)
        {
            return element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName);
        }

        /// <summary>
        /// Parses Sitecore rendering XML and adds item ids to _itemIdsByRenderingId for the given item.
        /// </summary>
        private void ProcessRenderingsXmlIntoMap(string itemId, string xml)
        {
            // Both ids are normalized and the value is a set, so an item is recorded once per
            // rendering however many placements it has. Unparsable XML is ignored silently, and
            // that item then adds nothing.
            if (string.IsNullOrWhiteSpace(xml)) return;
            var normItemId = NormalizeId(itemId);
            if (string.IsNullOrEmpty(normItemId)) return;
            try
            {
                var document = XDocument.Parse(xml);
                foreach (var device in document.Descendants().Where(e => e.Name.LocalName == "d"))
                {
                    foreach (var rendering in device.Elements().Where(e => e.Name.LocalName == "r"))
                    {
                        var idAttribute = GetAttribute(rendering, "id");
                        if (idAttribute == null)
                            continue;
                        var renderingItemId = ParseGuidFromAttribute(idAttribute.Value);
                        if (string.IsNullOrEmpty(renderingItemId))
                            continue;
                        renderingItemId = NormalizeId(renderingItemId);
                        if (!_itemIdsByRenderingId.TryGetValue(renderingItemId, out var set))
                        {
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            _itemIdsByRenderingId[renderingItemId] = set;
                        }
                        set.Add(normItemId);
                    }
                }
            }
            catch { }
        }

        /// <summary>Extracts the item id GUID from rendering id / ds values (supports {guid} or guid).</summary>
        private static string? ParseGuidFromAttribute(string? value)
        {
            // Only braces and spaces are trimmed, so a value in braces comes back without them but
            // in its original letter case. Anything that does not then parse as a GUID, such as a
            // path, gives null.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var trimmed = value.Trim(new char[] { '{', '}', ' ' });
            if (!Guid.TryParse(trimmed, out _))
                return null;
            return trimmed;
        }

        /// <summary>Resolves a datasource attribute (GUID or path) to the item name for display.</summary>
        private string? ResolveDataSource(string? dsValue)
        {
            // local:/ and query: values come back unchanged. A GUID, with or without braces, is
            // replaced by the item's Name read from the database, falling back to the original
            // value when no row matches or the query fails. Anything else, such as a path, also
            // comes back unchanged.
            if (string.IsNullOrWhiteSpace(dsValue))
                return null;

            // Already a path or query — return as-is
            if (dsValue.StartsWith("local:/", StringComparison.OrdinalIgnoreCase)
                || dsValue.StartsWith("query:", StringComparison.OrdinalIgnoreCase))
            {
                return dsValue;
            }

            // Try to resolve GUID to item name
            var guidStr = ParseGuidFromAttribute(dsValue);
            if (!string.IsNullOrEmpty(guidStr))
            {
                try
                {
                    string? name = null;
                    WithNewConnection(con =>
                    {
                        var cmd = con.CreateCommand();
                        cmd.CommandText = "SELECT Name FROM Items WHERE Id = @Id";
                        cmd.Parameters.AddWithValue("@Id", new Guid(guidStr));
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            name = result.ToString();
                    });
                    return name ?? dsValue;
                }
                catch { }
            }

            return dsValue;
        }

        private RenderingInfo ResolveRenderingDetails(string renderingItemId)
        {
            // Starts from "Unknown" defaults, so a missing item or a failed query still returns a
            // usable object. The type is "Controller" or "View" when the rendering's template name
            // contains that word, checked in that order, and otherwise the template name itself.
            // The Controller, Controller Action and Path shared fields fill Controller, Action and
            // View.
            var info = new RenderingInfo
            {
                Id = renderingItemId,
                Name = "Unknown",
                Placeholder = "",
                RenderingDetails = new RenderingDetails { Type = "Unknown" }
            };

            try
            {
                WithNewConnection(con =>
                {
                    // Get rendering item name and template
                    var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                        SELECT i1.Id, i1.Name, i2.Name as TemplateName
                        FROM Items i1
                        INNER JOIN Items i2 ON i1.TemplateID = i2.ID
                        WHERE i1.Id = @Id";
                    cmd.Parameters.AddWithValue("@Id", new Guid(renderingItemId));
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            info.Name = r["Name"]?.ToString() ?? "Unknown";
                            var templateName = r["TemplateName"]?.ToString() ?? "";
                            info.RenderingDetails.Type = templateName.Contains("Controller") ? "Controller" :
                                                          templateName.Contains("View") ? "View" : templateName;
                        }
                    }

                    // Get controller, action, path from rendering's shared fields
                    var cmd2 = con.CreateCommand();
                    cmd2.CommandText = @"
                        SELECT sf.Value, fi.Name as FieldName
                        FROM SharedFields sf
                        INNER JOIN Items fi ON sf.FieldId = fi.Id
                        WHERE sf.ItemId = @RenderingId AND fi.Name IN ('Controller', 'Controller Action', 'Path')";
                    cmd2.Parameters.AddWithValue("@RenderingId", new Guid(renderingItemId));
                    using (var r = cmd2.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var fieldName = r["FieldName"]?.ToString();
                            var value = r["Value"]?.ToString() ?? "";
                            if (fieldName == "Controller")
                                info.RenderingDetails.Controller = value;
                            else if (fieldName == "Controller Action")
                                info.RenderingDetails.Action = value;
                            else if (fieldName == "Path")
                                info.RenderingDetails.View = value;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error resolving rendering {renderingItemId}: {ex.Message}");
            }

            return info;
        }

        public override List<BaseModel> GetTemplates()
        {
            // Errors return an empty list, so callers cannot tell a failure from a database with
            // no templates. FromStringCommand sets each template's Type to its template name.
            try
            {
                var command = @"SELECT 
                    i1.Id as Id,
                    i1.Name as Name, 
                    i1.ParentId as ParentId,
                    i2.Name as TemplateName,
                    i2.Id as TemplateId
                    FROM Items i1
                    INNER JOIN Items i2 
                    ON i1.TemplateID = i2.ID
                    WHERE i2.Name = 'Template' 
                    OR i1.TemplateID = 'AB86861A-6030-46C5-B394-E8F99E8B87DB' -- Template template ID
                    ORDER BY i1.Name";
                
                return FromStringCommand<BaseModel>(command);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving templates: {ex.Message}");
                return new List<BaseModel>();
            }
        }

        public override List<BaseModel> GetFields()
        {
            // This repository always returns an empty list here.
            return new List<BaseModel>();
        }

        public override List<BaseModel> GetItems()
        {
            // Returns the cached list instance itself, the same one every instance shares.
            return this.AllItems;
        }

        public List<BaseModel> GetAllRenderings()
        {
            try
            {
                // Matches on the rendering's template name: any name containing Controller
                // Rendering, View Rendering or Sublayout. No connection string, or any error,
                // gives an empty list.
                if (string.IsNullOrEmpty(ConnectionString))
                {
                    return new List<BaseModel>();
                }

                var command = @"SELECT i1.Id, i1.Name, i2.Name as TemplateName
                    FROM Items i1
                    INNER JOIN Items i2 ON i1.TemplateID = i2.ID
                    WHERE i2.Name LIKE '%Controller Rendering%' OR i2.Name LIKE '%View Rendering%' 
                       OR i2.Name LIKE '%Sublayout%'
                    ORDER BY i1.Name";
                    
                return FromStringCommand<BaseModel>(command);
            }
            catch
            {
                return new List<BaseModel>();
            }
        }

        private Dictionary<string, int> GetRenderingUsageCounts()
        {
            // Prefers the cached sets, where each item counts once per rendering and keys are
            // normalized ids. Only when that map is empty does it scan the database, where every r
            // element counts and keys keep their original case. GetInstanceOverview looks up both
            // the raw and the normalized id, which covers both key forms.
            if (_itemIdsByRenderingId != null && _itemIdsByRenderingId.Count > 0)
            {
                var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _itemIdsByRenderingId)
                {
                    if (kv.Value.Count > 0)
                        result[kv.Key] = kv.Value.Count;
                }
                return result;
            }
            return GetRenderingUsageCountsFromDb();
        }

        private Dictionary<string, int> GetRenderingUsageCountsFromDb()
        {
            // Runs the same two queries as LoadSupplementalData but tallies occurrences: an item
            // whose XML places one rendering three times adds 3 to that rendering.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (string.IsNullOrEmpty(ConnectionString)) return counts;

                WithNewConnection(con =>
                {
                    // Sitecore stores renderings as XML in the __Renderings shared field
                    // Each <r> element has id="rendering-item-guid" for its type
                    var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                        SELECT Value FROM SharedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                    cmd.Parameters.AddWithValue("@FieldId", RenderingsFieldId);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var xml = r["Value"]?.ToString();
                            ProcessRenderingXml(xml, counts);
                        }
                    }

                    // Also check Final Renderings (versioned)
                    var cmd2 = con.CreateCommand();
                    cmd2.CommandText = @"
                        SELECT Value FROM VersionedFields WHERE FieldId = @FieldId AND Value IS NOT NULL AND LEN(Value) > 10";
                    cmd2.Parameters.AddWithValue("@FieldId", FinalRenderingsFieldId);

                    using (var r2 = cmd2.ExecuteReader())
                    {
                        while (r2.Read())
                        {
                            var xml = r2["Value"]?.ToString();
                            ProcessRenderingXml(xml, counts);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting rendering usage: {ex.Message}");
            }

            return counts;
        }

        private void ProcessRenderingXml(string? xml, Dictionary<string, int> counts)
        {
            // Keys are the GUID text without braces, in its original case. Malformed XML adds
            // nothing and raises nothing.
            if (string.IsNullOrWhiteSpace(xml)) return;
            try
            {
                var document = XDocument.Parse(xml);
                foreach (var device in document.Descendants().Where(e => e.Name.LocalName == "d"))
                {
                    foreach (var rendering in device.Elements().Where(e => e.Name.LocalName == "r"))
                    {
                        var idAttribute = GetAttribute(rendering, "id");
                        if (idAttribute != null)
                        {
                            var refId = ParseGuidFromAttribute(idAttribute.Value);
                            if (!string.IsNullOrEmpty(refId))
                            {
                                if (!counts.ContainsKey(refId))
                                {
                                    counts[refId] = 0;
                                }

                                counts[refId]++;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        public List<(string Name, int ItemCount)> GetItemCountsByLanguage()
        {
            // Uses the cached language sets, ordered by name, and falls back to a grouped
            // COUNT(DISTINCT ItemId) query only when the cache is empty. Both count distinct items
            // per language.
            if (_itemIdsByLanguage != null && _itemIdsByLanguage.Count > 0)
            {
                return _itemIdsByLanguage.OrderBy(x => x.Key).Select(x => (x.Key, x.Value.Count)).ToList();
            }
            return GetItemCountsByLanguageFromDb();
        }

        private List<(string Name, int ItemCount)> GetItemCountsByLanguageFromDb()
        {
            var result = new List<(string Name, int ItemCount)>();
            try
            {
                if (string.IsNullOrEmpty(ConnectionString)) return result;

                WithNewConnection(con =>
                {
                    var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                        SELECT Language, COUNT(DISTINCT ItemId) as ItemCount
                        FROM VersionedFields
                        WHERE Language IS NOT NULL AND LEN(Language) > 0
                        GROUP BY Language
                        ORDER BY Language";
                    
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var lang = r["Language"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(lang))
                        {
                            var count = r["ItemCount"] != DBNull.Value ? Convert.ToInt32(r["ItemCount"]) : 0;
                            result.Add((lang, count));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting item counts by language: {ex.Message}");
            }

            return result;
        }

        public (List<object> sites, List<object> templates, List<object> renderings, int totalItems, int pages, int media, int systemTemplatesData, int detachedCount) GetInstanceOverview()
        {
            // Builds dashboard data from the cached tree. Detached items are removed first and
            // counted separately, so the totals, the bucket counts and the template usage cover
            // only items under the added Root. Sites, templates and renderings come from
            // GetSitesByHeuristic and two database queries. No exclusions are applied here.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var allItems = AllItems;
            var itemsUnderRoot = allItems.Where(i => !IsItemDetached(i.Id)).ToList();
            // Example: 1,000 items of which 40 have no path through the root give detachedCount 40
            // and totalItems 960.
            var detachedCount = allItems.Count - itemsUnderRoot.Count;
            List<BaseModel> sites;
            using (Shared.Utils.RepositoryTiming.Scope("GetSitesByHeuristic", "Sitecore"))
                sites = GetSitesByHeuristic();
            List<BaseModel> templates;
            using (Shared.Utils.RepositoryTiming.Scope("GetTemplates", "Sitecore"))
                templates = GetTemplates();
            List<BaseModel> renderings;
            using (Shared.Utils.RepositoryTiming.Scope("GetAllRenderings", "Sitecore"))
                renderings = GetAllRenderings();

            // Calculate overview stats (only items under /sitecore/)
            Func<BaseModel, string> typeOrTemplate = (i) => (i.Type ?? i.TemplateName ?? "").ToLowerInvariant();
            // Uses the same overlapping substring buckets as GetCountsExcluding, over attached
            // items only.
            var pages = itemsUnderRoot.Count(i => typeOrTemplate(i).Contains("page"));
            var media = itemsUnderRoot.Count(i => {
                var tt = typeOrTemplate(i);
                return tt.Contains("image") || tt.Contains("file") || tt.Contains("video") || tt.Contains("media") || tt.Contains("document");
            });
            var systemTemplatesData = itemsUnderRoot.Count(i => {
                var tt = typeOrTemplate(i);
                return tt.Contains("template") || tt.Contains("data") || tt.Contains("folder") || tt.Contains("language") || tt.Contains("workflow");
            });
            
            // Sites get the fixed language "en" and database "master". When the site is not
            // indexed or has no FullUrl, path falls back to "/" plus the name and siteRoot to
            // "/sitecore/content/" plus the name.
            var sitesResult = sites.Select(s => new { 
                id = s.Id, 
                name = s.Name, 
                path = this.AllItemsByKey.TryGetValue(s.Id, out var si) ? (si.FullUrl ?? "/" + s.Name) : "/" + s.Name, 
                siteRoot = this.AllItemsByKey.TryGetValue(s.Id, out var si2) ? (si2.FullUrl ?? "/sitecore/content/" + s.Name) : "/sitecore/content/" + s.Name, 
                language = "en", 
                database = "master" 
            }).ToList();

            // Counts how many attached items use each template id, case-insensitively; each
            // template reports this as fieldUsageCount.
            var templateCounts = itemsUnderRoot
                .Where(i => !string.IsNullOrEmpty(i.TemplateId))
                .GroupBy(i => i.TemplateId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count());

            var templatesResult = templates.Select(t => {
                var templatePath = this.AllItemsByKey.TryGetValue(t.Id, out var templateItem) ? (templateItem.FullUrl ?? "/sitecore/templates/" + t.Name) : "/sitecore/templates/" + t.Name;
                // A template is system when its name starts with "__" or its path contains
                // "/sitecore/templates/system" in any case; isCustom is the reverse.
                var isSystem = (t.Name ?? "").StartsWith("__") || templatePath.IndexOf("/sitecore/templates/system", StringComparison.OrdinalIgnoreCase) >= 0;
                var fieldUsageCount = templateCounts.TryGetValue(t.Id, out var c) ? c : 0;
                return new { 
                    id = t.Id, 
                    name = t.Name, 
                    path = templatePath, 
                    fieldCount = 0, // Can't easily compute without loading every template
                    fieldUsageCount = fieldUsageCount, 
                    isCustom = !isSystem 
                };
            }).ToList();

            var usageCounts = GetRenderingUsageCounts();
            // Every rendering whose template name lacks "Controller" is reported as View. The list
            // is sorted by usage, highest first.
            var renderingsResult = renderings
                .Select(r => {
                    var usageCount = usageCounts.TryGetValue(r.Id, out var c) ? c : 
                                    usageCounts.TryGetValue(NormalizeId(r.Id), out var c2) ? c2 : 0;
                    return new { 
                        id = r.Id, 
                        name = r.Name, 
                        type = (r.TemplateName ?? "").Contains("Controller") ? "Controller" : "View", 
                        path = AllItemsByKey.TryGetValue(r.Id, out var ri) ? (ri.FullUrl ?? "") : "",
                        usageCount = usageCount,
                        description = default(string)
                    };
                })
                .OrderByDescending(r => r.usageCount)
                .Cast<object>()
                .ToList();

            sw.Stop();
            Shared.Utils.RepositoryTiming.Record("GetInstanceOverview", "Sitecore", sw.ElapsedMilliseconds, allItems?.Count.ToString());
            return (sitesResult.Cast<object>().ToList(), templatesResult.Cast<object>().ToList(), renderingsResult,
                itemsUnderRoot.Count, pages, media, systemTemplatesData, detachedCount);
        }

        /// <summary>Templates with their fields for dashboard export/view. Custom templates only; system templates are skipped.</summary>
        public List<object> GetTemplatesWithFields()
        {
            // Finds fields by structure: a template's children are sections, a section's children
            // are fields, and sections whose names start with "__" are skipped. Usage counts here
            // include detached items, unlike GetInstanceOverview. Each field costs at least one
            // database query in GetTemplateFieldType.
            var templates = GetTemplates();
            var templateCounts = AllItems
                .Where(i => !string.IsNullOrEmpty(i.TemplateId))
                .GroupBy(i => i.TemplateId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count());
            var result = new List<object>();
            foreach (var t in templates)
            {
                var path = this.AllItemsByKey.TryGetValue(t.Id, out var ti) ? (ti.FullUrl ?? "/sitecore/templates/" + t.Name) : "/sitecore/templates/" + t.Name;
                var name = t.Name ?? "";
                // Filter out __ templates and items in templates/system folder
                var isSystem = name.StartsWith("__") || path.IndexOf("/sitecore/templates/system", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isSystem)
                    continue;
                
                var fields = new List<object>();
                // Template sections are children of the template, fields are children of the sections
                if (_allParentsByKey.TryGetValue(t.Id, out var sectionList))
                {
                    foreach (var section in sectionList)
                    {
                        if ((section.Name ?? "").StartsWith("__")) continue;
                        if (!_allParentsByKey.TryGetValue(section.Id, out var fieldList)) continue;

                        foreach (var f in fieldList)
                        {
                            var fieldName = f.Name ?? "";
                            if (string.IsNullOrWhiteSpace(fieldName)) continue;

                            var fieldType = GetTemplateFieldType(f);
                            fields.Add(new { name = fieldName, type = fieldType ?? "" });
                        }
                    }
                }

                // Use pre-calculated field usage count if possible
                var usageCount = templateCounts.TryGetValue(t.Id, out var c) ? c : 0;

                result.Add(new { 
                    id = t.Id, 
                    name = name, 
                    path = path, 
                    fieldUsageCount = usageCount, 
                    isCustom = true, 
                    fields = fields 
                });
            }

            return result;
        }

        private string GetTemplateFieldType(BaseModel fieldItem)
        {
            // Reads the type from the shared field first. When that is empty, it loads the field
            // item's fields and takes the one named Type. A GUID value becomes the name of the
            // item stored under that exact id string in AllItemsByKey, or is returned as is when
            // no such item exists. Plain text, such as a type name, is returned unchanged. Any
            // exception gives an empty string.
            if (fieldItem == null || string.IsNullOrEmpty(fieldItem.Id))
            {
                return "";
            }

            try
            {
                var typeId = GetSharedFieldValue(new Guid(fieldItem.Id), TemplateFieldTypeId);
                if (string.IsNullOrWhiteSpace(typeId))
                {
                    fieldItem.LoadFields(this);
                    typeId = fieldItem.Fields?.FirstOrDefault(f => string.Equals(f.FieldName, "Type", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
                }

                if (string.IsNullOrWhiteSpace(typeId))
                {
                    return "";
                }

                if (Guid.TryParse(typeId, out _))
                {
                    return AllItemsByKey.TryGetValue(typeId, out var typeItem) ? (typeItem.Name ?? typeId) : typeId;
                }

                return typeId;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Content items (no system templates) for item export. Respects excluded ids.</summary>
        public List<object> GetContentItemsForExport(HashSet<string> excludedIds)
        {
            // Walks the content root's subtree depth first, adding each item before its children.
            // An excluded item is skipped together with everything under it, because the walk
            // never descends into it. The content root itself is not listed. Every row gets
            // "Included", "en" and empty media and legacy values.
            var result = new List<object>();
            var explicitlyExcluded = excludedIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddDescendants(string parentId)
            {
                if (!_allParentsByKey.TryGetValue(parentId, out var children))
                    return;
                foreach (var i in children)
                {
                    if (IsItemExcludedByPath(i.Id, explicitlyExcluded))
                        continue;
                    result.Add(new 
                    { 
                        name = i.Name, 
                        path = i.FullUrl ?? ("/" + i.Name), 
                        type = i.Type ?? "", 
                        template = i.TemplateName ?? "", 
                        id = i.Id, 
                        include = "Included", 
                        note = "", 
                        language = "en", 
                        mediaUrl = "", 
                        legacyId = "" 
                    });
                    AddDescendants(i.Id);
                }
            }
            AddDescendants(contentRootId.ToString());
            return result;
        }

        /// <summary>Detached items only (items not under /sitecore/ master). Respects excluded ids.</summary>
        public List<object> GetDetachedItemsForExport(HashSet<string> excludedIds)
        {
            // Starts from each chain head returned by GetRootOrphanIds, adds it, then walks its
            // subtree the same way as the content export, keeping only detached, non-excluded
            // items. GhostRootId in the set returns an empty list before any walking.
            var result = new List<object>();
            var explicitlyExcluded = excludedIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddDescendants(string parentId)
            {
                if (!_allParentsByKey.TryGetValue(parentId, out var children))
                    return;
                foreach (var i in children)
                {
                    // Only add items that are detached (not under /sitecore/)
                    if (!IsItemDetached(i.Id))
                        continue;
                    if (IsItemExcludedByPath(i.Id, explicitlyExcluded))
                        continue;
                    result.Add(new 
                    { 
                        name = i.Name, 
                        path = i.FullUrl ?? ("/" + i.Name), 
                        type = i.Type ?? "", 
                        template = i.TemplateName ?? "", 
                        id = i.Id, 
                        include = "Included", 
                        note = "Detached", 
                        language = "en", 
                        mediaUrl = "", 
                        legacyId = "" 
                    });
                    AddDescendants(i.Id);
                }
            }
            if (explicitlyExcluded.Contains(GhostRootId))
                return result;
            foreach (var orphanId in GetRootOrphanIds())
            {
                if (IsItemExcludedByPath(orphanId, explicitlyExcluded))
                    continue;
                if (!AllItemsByKey.TryGetValue(orphanId, out var orphan))
                    continue;
                result.Add(new
                {
                    name = orphan.Name,
                    path = orphan.FullUrl ?? ("/" + orphan.Name),
                    type = orphan.Type ?? "",
                    template = orphan.TemplateName ?? "",
                    id = orphan.Id,
                    include = "Included",
                    note = "Detached",
                    language = "en",
                    mediaUrl = "",
                    legacyId = ""
                });
                AddDescendants(orphanId);
            }
            return result;
        }

        private HashSet<string> ExpandExcludedWithDescendants(HashSet<string> explicitlyExcluded)
        {
            // Builds a breadth-first closure over the child map: {A}, where A has child B and B
            // has child C, becomes {A, B, C}. An id is queued only when Add succeeds, so repeats
            // and cycles end the walk. Child map keys are case-sensitive, so the starting ids must
            // be in their loaded spelling.
            var set = new HashSet<string>(explicitlyExcluded, StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(explicitlyExcluded);
            while (queue.Count > 0)
            {
                var parentId = queue.Dequeue();
                if (!_allParentsByKey.TryGetValue(parentId, out var children))
                    continue;
                foreach (var c in children)
                {
                    if (set.Add(c.Id))
                        queue.Enqueue(c.Id);
                }
            }
            return set;
        }

        public (int Images, int Videos, int Documents) GetMediaBreakdown(HashSet<string> excludedIds = null)
        {
            // Substring tests on the lowercased type decide the buckets, and they overlap: "Image
            // File" counts as an image and as a document, while "Media Folder" counts only as a
            // document. Unlike GetCountsExcluding, detached items are included. A null or empty
            // excluded set skips the exclusion checks.
            var allItems = AllItems;
            Func<BaseModel, string> typeOrTemplate = (i) => (i.Type ?? i.TemplateName ?? "").ToLowerInvariant();
            Func<BaseModel, bool> notExcluded = excludedIds != null && excludedIds.Count > 0
                ? (Func<BaseModel, bool>)((i) => !IsItemExcludedByPath(i.Id, excludedIds))
                : ((i) => true);
            var filtered = excludedIds != null && excludedIds.Count > 0 ? allItems.Where(notExcluded).ToList() : allItems;
            var images = filtered.Count(i => typeOrTemplate(i).Contains("image"));
            var videos = filtered.Count(i => typeOrTemplate(i).Contains("video"));
            var documents = filtered.Count(i => {
                var tt = typeOrTemplate(i);
                return tt.Contains("document") || tt.Contains("file") || (tt.Contains("media") && !tt.Contains("image") && !tt.Contains("video"));
            });
            return (images, videos, documents);
        }

        private StatsObject? CalculateNodeStats(BaseModel? node)
        {
            // Returns the cached result when one exists. Otherwise it replaces node.Children with
            // the deduplicated child list and sums each child's subtree from
            // CalculateNodeStatsInternal, sharing _visitedNodeIds so that a node reachable twice
            // is counted once. Example: a node with one child that has one leaf child gives
            // TotalItems 3, TotalDescendants 2 and MaxDepth 2.
            if (node == null)
                return null;

            // Check cache first
            if (_nodeStats.TryGetValue(node.Id, out var cachedStats))
                return cachedStats;

            // Reset visited nodes for this calculation
            this._visitedNodeIds.Clear();

            // Initialize children if needed
            if (_allParentsByKey.TryGetValue(node.Id, out var children))
            {
                // Dedupe by item id in case same child appears twice; keep first occurrence
                var seen = new HashSet<string>();
                var uniqueChildren = new List<BaseModel>();
                foreach (var c in children)
                {
                    if (seen.Add(c.Id))
                        uniqueChildren.Add(c);
                }
                node.Children = uniqueChildren;
            }

            // DirectChildren counts the deduplicated list when the child map has an entry for the
            // node, and the existing Children otherwise.
            var stats = new StatsObject
            {
                DirectChildren = node.Children?.Count ?? 0,
                TotalItems = 1, // Count this node
                TotalDescendants = 0,
                MaxDepth = 0
            };

            // Process children with depth tracking
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    if (this._visitedNodeIds.Add(child.Id))
                    {
                        var childStats = CalculateNodeStatsInternal(child, _visitedNodeIds);
                        stats.TotalItems += childStats.TotalItems;
                        stats.TotalDescendants += childStats.TotalItems;
                        // A child's MaxDepth counts the levels below it, so a leaf child gives 1.
                        stats.MaxDepth = Math.Max(stats.MaxDepth, childStats.MaxDepth + 1);

                        // Merge type counts
                        this.MergeDictionary(stats.ContentTypeCounts, childStats.ContentTypeCounts);
                        this.MergeDictionary(stats.FileTypeCounts, childStats.FileTypeCounts);
                    }
                }
            }

            // Update this node's type counts
            var contentType = node.Type ?? node.TemplateName ?? "Unknown";
            // The node counts itself once under its Type, or its TemplateName, or "Unknown".
            this.IncrementDictionaryValue(stats.ContentTypeCounts, contentType, 1);

            // Count file types
            if (node.FullUrl != null && Path.HasExtension(node.FullUrl))
            {
                // Example: FullUrl "/A/logo.png" adds one to ".png". A URL whose last segment has
                // no dot adds nothing.
                var ext = Path.GetExtension(node.FullUrl).ToLowerInvariant();
                this.IncrementDictionaryValue(stats.FileTypeCounts, ext, 1);
            }

            // Cache the calculated stats
            _nodeStats[node.Id] = stats;

            return stats;
        }

        /// <summary>
        /// Recursive worker for one subtree. MaxDepth counts the levels below the node (a leaf
        /// gives 0) and TotalDescendants the items under it. Each result is cached in _nodeStats,
        /// so a later request for that node returns it directly.
        /// </summary>
        private StatsObject CalculateNodeStatsInternal(BaseModel node, HashSet<string> visitedNodes)
        {
            if (node == null)
                return new StatsObject();

            // Check if we've already calculated this node's stats
            if (_nodeStats.TryGetValue(node.Id, out var cachedStats))
                return cachedStats;

            // Unlike CalculateNodeStats, this uses Children as InitAllItems left it, without
            // deduplication.
            var stats = new StatsObject
            {
                TotalItems = 1,
                DirectChildren = node.Children?.Count ?? 0,
                MaxDepth = 0
            };

            // Process children
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    // The visited set is shared across the whole traversal, so a child already
                    // seen elsewhere in this calculation is left out of these totals.
                    if (!visitedNodes.Contains(child.Id))
                    {
                        visitedNodes.Add(child.Id);
                        var childStats = CalculateNodeStatsInternal(child, visitedNodes);
                        stats.TotalItems += childStats.TotalItems;
                        stats.TotalDescendants += childStats.TotalItems;
                        stats.MaxDepth = Math.Max(stats.MaxDepth, childStats.MaxDepth + 1);

                        // Merge type counts
                        this.MergeDictionary(stats.ContentTypeCounts, childStats.ContentTypeCounts);
                        this.MergeDictionary(stats.FileTypeCounts, childStats.FileTypeCounts);
                    }
                }
            }

            // Update this node's type counts
            var contentType = node.Type ?? node.TemplateName ?? "Unknown";
            this.IncrementDictionaryValue(stats.ContentTypeCounts, contentType, 1);

            // Count file types
            if (node.FullUrl != null && Path.HasExtension(node.FullUrl))
            {
                var ext = Path.GetExtension(node.FullUrl).ToLowerInvariant();
                this.IncrementDictionaryValue(stats.FileTypeCounts, ext, 1);
            }

            // Cache the calculated stats
            _nodeStats[node.Id] = stats;

            return stats;
        }

        private void MergeDictionary<TKey>(Dictionary<TKey, int> target, Dictionary<TKey, int> source)
        {
            // Adds every source count into the target, creating keys that are missing.
            foreach (var kvp in source)
            {
                this.IncrementDictionaryValue(target, kvp.Key, kvp.Value);
            }
        }

        private void IncrementDictionaryValue<TKey>(Dictionary<TKey, int> dict, TKey key, int increment = 1)
        {
            // A missing key starts at zero, so the first call sets it to the increment.
            if (!dict.ContainsKey(key))
                dict[key] = 0;
            dict[key] += increment;
        }

        private void InitializeStatistics()
        {
            // Does nothing when any statistics are cached. Otherwise it queues
            // CalculateAllStatistics on the thread pool. That task takes _statsLock itself, so it
            // starts only after the caller releases the lock. Its exceptions are discarded.
            lock (_statsLock)
            {
                if (_nodeStats.Count > 0)
                    return;

                // Calculate statistics for all root nodes in background so dashboard stays fast
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        this.CalculateAllStatistics();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        private void CalculateAllStatistics()
        {
            // Top-level nodes are those with a null ParentId, which includes the added Root. Each
            // one not yet cached is computed with CalculateNodeStats, which caches every node it
            // reaches.
            lock (_statsLock)
            {
                // Get all top-level nodes (no parent)
                var topLevelNodes = this.AllItems.Where(i => i.ParentId == null).ToList();

                if (topLevelNodes.Count == 0)
                {
                    return;
                }

                // Process each top-level node
                foreach (var rootNode in topLevelNodes)
                {
                    if (!_nodeStats.ContainsKey(rootNode.Id))
                    {
                        this.CalculateNodeStats(rootNode);
                    }
                }
            }
        }

        public override StatsObject GetStatistics(string nodeId)
        {
            // Never asks for recalculation, so it follows GetNodeStatistics with recalculate
            // false.
            return this.GetNodeStatistics(nodeId);
        }

        public StatsObject GetNodeStatistics(string nodeId, bool recalculate = false)
        {
            // An empty id is replaced by rootId in lowercase. Without recalculate, a cached node
            // is returned, and an uncached node gets an empty StatsObject once anything is cached.
            // When nothing is cached, it queues the background pass and computes this node
            // immediately. The node is matched by case-insensitive id, and an unknown id gives an
            // empty StatsObject.
            if (string.IsNullOrWhiteSpace(nodeId))
                nodeId = rootId.ToString().ToLower();

            lock (_statsLock)
            {
                // Return cached stats if available and recalculation is not requested
                if (!recalculate && _nodeStats.TryGetValue(nodeId, out var existingStats))
                    return existingStats;

                if (!recalculate && _nodeStats.Count > 0)
                {
                    return new StatsObject();
                }

                // Initialize statistics if needed
                if (_nodeStats.Count == 0)
                {
                    this.InitializeStatistics();
                }

                // Find the requested node
                var node = this.AllItems.FirstOrDefault(i => i.Id.ToLower() == nodeId.ToLower());

                if (node != null)
                {
                    // Clear cache for this node if recalculation is requested
                    if (recalculate && _nodeStats.ContainsKey(nodeId))
                    {
                        _nodeStats.Remove(nodeId);
                    }

                    return this.CalculateNodeStats(node);
                }
                else
                {
                    // Node not found
                    return new StatsObject();
                }
            }
        }

        public Dictionary<string, StatsObject> GetAllStatistics()
        {
            // Returns a new dictionary holding the current entries, so callers can enumerate it
            // while the cache changes. On an empty cache it queues the background pass and returns
            // a copy that is still empty, since that pass waits for this lock.
            lock (_statsLock)
            {
                // Ensure statistics are calculated
                if (_nodeStats.Count == 0)
                {
                    this.InitializeStatistics();
                }

                // Return copy to avoid thread issues
                return new Dictionary<string, StatsObject>(_nodeStats);
            }
        }

        public void ResetStatistics()
        {
            // Clears the shared statistics cache for every instance; the next request rebuilds it.
            lock (_statsLock)
            {
                _nodeStats.Clear();
            }
        }
    }
}
