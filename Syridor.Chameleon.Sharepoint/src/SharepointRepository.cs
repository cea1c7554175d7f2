using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Utils;

namespace Syridor.Chameleon.Sharepoint
{
    public class SharepointRepository : BaseRepository
    {
        /// <summary>
        /// The alias table handed to BaseRepository is empty, and its lookups ignore case.
        /// </summary>
        protected override IReadOnlyDictionary<string, string> FieldTypeAliases => SharePointFieldTypeAliases;
        static readonly IReadOnlyDictionary<string, string> SharePointFieldTypeAliases =
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        /// <summary>
        /// Static, so one lock serves every instance and guards the shared item tree. Monitor locks
        /// are reentrant, so the nested locks on it in AllItems, GetAllItems and ReInit do not
        /// block a thread that already holds it.
        /// </summary>
        static object lockObj = new object();
        /// <summary>
        /// Statistics cache shared by all instances and keyed by node Id exactly as stored on the
        /// model, so lookups are case-sensitive. Every read and write of it happens under
        /// _statsLock.
        /// </summary>
        private static Dictionary<string, StatsObject> _nodeStats = new Dictionary<string, StatsObject>();
        private static readonly object _statsLock = new object();
        /// <summary>
        /// Shared item list behind AllItems; null and empty both mean not loaded. Because the field
        /// is static, instances with different connection strings share one tree.
        /// </summary>
        private static List<BaseModel> _allItems = null;
        public override List<BaseModel> AllItems
        {
            get
            {
                lock (lockObj)
                {
                    // Empty counts as not loaded, so a load that returned no rows runs again on
                    // the next read. The whole load happens while lockObj is held, so other
                    // readers wait and then see the finished list.
                    if (_allItems == null || _allItems.Count == 0)
                    {
                        lock (lockObj)
                        {
                            if (_allItems == null || _allItems.Count == 0)
                            {
                                var sw = Stopwatch.StartNew();
                                using (RepositoryTiming.Scope("GetAllItems", "SharePoint"))
                                {
                                    // GetAllItems fills _allItems in place through BuildHierarchy
                                    // and returns a copy, which then replaces it. During the
                                    // build, LoadItemFields reads AllItems; a row's site node is
                                    // added before anything else, so the list is not empty and the
                                    // partial tree is returned instead of a second load starting.
                                    _allItems = GetAllItems();
                                }
                                using (RepositoryTiming.Scope("InitAllItems", "SharePoint"))
                                {
                                    // InitAllItems runs after the copy is stored, so the id and
                                    // parent indexes are built over the final list.
                                    InitAllItems();
                                }
                                sw.Stop();
                                // LoadedInMs covers both the load and the indexing;
                                // RepositoryTiming also times each step on its own.
                                LoadedInMs = sw.ElapsedMilliseconds;

                                RepositoryTiming.Record("AllItems_Total", "SharePoint", sw.ElapsedMilliseconds, _allItems?.Count.ToString());
                            }
                        }
                    }
                    return _allItems;
                }
            }
            // The setter replaces the list without taking lockObj and without rebuilding
            // AllItemsByKey or the parent index.
            set { _allItems = value; }
        }


        public SharepointRepository()
        {

        }
        public List<string> DBs { get; set; }

        private string _connectionString;
        /// <summary>
        /// Any change of value runs ReInit, which reloads the whole tree from the new database
        /// before the setter returns; assigning the same string again does nothing.
        /// </summary>
        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                if (value != _connectionString)
                {
                    _connectionString = value;
                    ReInit();
                }
            }
        }
        public void ReInit()
        {
            // Clearing _allItems makes the AllItems read inside InitAllItems load again at once,
            // so ReInit returns only after the full reload. Stats are cleared so they are
            // recomputed for the new tree. Readers wait on the same lock as the load. The stats
            // lock is taken first, as the statistics code takes it before it reads AllItems.
            lock (_statsLock)
            lock (lockObj)
            {
                _allItems = null;
                _allParentsByKey = new Dictionary<string, List<BaseModel>>();
                _allUrls = new Dictionary<string, BaseModel>();
                _templates = new Dictionary<string, BaseModel>();
                AllItemsByKey = new Dictionary<string, BaseModel>();
                _nodeStats.Clear();
                InitAllItems();
            }
        }
        public override void Init()
        {
            lock (lockObj)
            {
                // While _allUrls is still null this goes through CalculateUrls, which reads
                // AllItems and so loads the tree on first use. After ReInit, _allUrls is already
                // set and nothing is loaded here.
                var all = this.AllUrls;
            }
        }

        private Dictionary<string, BaseModel> _allUrls;
        public Dictionary<string, BaseModel> AllUrls
        {
            get
            {
                // Computed once and kept until ReInit replaces it.
                if (_allUrls == null)
                {
                    _allUrls = CalculateUrls();
                }
                return _allUrls;
            }
        }
        private Dictionary<string, BaseModel> CalculateUrls()
        {
            var result = new Dictionary<string, BaseModel>();

            var all = AllItems;

            return result;
        }
        /// <summary>
        /// Index from lowercased id to node. BuildHierarchy and InitAllItems add to it and skip ids
        /// already present, so the first node with a given id wins. ReInit puts in a fresh
        /// dictionary before reloading.
        /// </summary>
        public Dictionary<string, BaseModel> AllItemsByKey = new Dictionary<string, BaseModel>();
        /// <summary>
        /// Keyed by each lowercased, trimmed ParentId that InitAllItems meets; InitAllItems only
        /// creates the keys, each with a new empty list.
        /// </summary>
        public Dictionary<string, List<BaseModel>> _allParentsByKey = new Dictionary<string, List<BaseModel>>();
        /// <summary>
        /// Node id that GetNodeStatistics falls back to when none is given; it is lowercased there
        /// before the lookup.
        /// </summary>
        private static readonly Guid rootId = new Guid("5c6e29ee-e345-41c2-b286-33edc18430db");
        public override bool IsMediaItem(BaseModel item)
        {
            return false;
        }
        public override byte[] GetMediaItemBlob(BaseModel item)
        {
            return null;
        }
        public void UpdateFieldValue(Guid fieldId, Guid itemId, string value)
        {
            // The value is written to this field of this item in all three field tables, and a
            // table without such a row is left as it is. Cached models are not updated.
            var command = @" UPDATE UnversionedFields SET Value=@Value  where ItemId = @ItemId AND FieldId = @Id
                                UPDATE SharedFields      SET Value=@Value  where ItemId = @ItemId AND FieldId = @Id
                                UPDATE VersionedFields   SET Value=@Value  where ItemId = @ItemId AND FieldId = @Id";

            WithNewConnection((con) => {
                var cmd = con.CreateCommand();
                cmd.CommandText = command;
                cmd.Parameters.Add(new SqlParameter("@Value", value));
                cmd.Parameters.Add(new SqlParameter("@Id", fieldId));
                cmd.Parameters.Add(new SqlParameter("@ItemId", itemId));
                cmd.ExecuteNonQuery();
            });
        }
        public void UpdateItemName(Guid Id, string name)
        {
            var command = @" UPDATE Items SET Name=@Name  where id = @Id";

            WithNewConnection((con) => {
                var cmd = con.CreateCommand();
                cmd.CommandText = command;
                cmd.Parameters.Add(new SqlParameter("@Name", name));
                cmd.Parameters.Add(new SqlParameter("@Id", Id));
                cmd.ExecuteNonQuery();
                // After the row is updated, the cached model with the same id, compared
                // case-insensitively, gets the new name. AllItems is read inside the open
                // connection, so on an empty cache this also loads the tree.
                var item = AllItems.FirstOrDefault(i => i.Id.ToLower() == Id.ToString().ToLower());
                if (item != null) item.Name = name;
            });
        }

        public List<BaseModel> GetSites()
        {
            // Returns rows from Items whose template name contains Site Root and skips rows whose
            // own name contains an underscore; the brackets in the LIKE pattern make the
            // underscore literal instead of a single-character wildcard. Rows are ordered by
            // template name and mapped to BaseModel by FromStringCommand.
            string commandText = @"SELECT 
                        i1.Id as Id,
	                    i1.Name as Name, 
	                    i2.Name as TemplateName,
                        i2.Id as TemplateId
	                    from Items i1
                      INNER JOIN Items i2 
                      ON i1.TemplateID = i2.ID
                      where i2.Name LIKE '%Site Root%' AND i1.Name NOT LIKE '%[_]%' -- skip system templates.
                      order by TemplateName";

            return FromStringCommand<BaseModel>(commandText);
        }
        static readonly Guid templatesId = new Guid("9f84b88d-1fa0-4e21-87ad-ef8461ec434b");
        private object GetContentTypes()
        {
            return null;
        }
        private List<BaseModel> GetAllItems()
        {
            // Called from the AllItems getter with lockObj already held, so both locks here are
            // reentrant acquisitions. The steps run in order: fetch the flat hierarchy rows, build
            // the tree into _allItems, then fill the static template cache. The result is a new
            // list holding the same node objects as _allItems, and it is empty if _allItems was
            // already loaded on entry.
            var result = new List<BaseModel>();
            lock (lockObj)
            {
                if (_allItems == null || _allItems.Count == 0)
                {
                    lock (lockObj)
                    {
                        DataTable hierarchy;
                        using (RepositoryTiming.Scope("GetHierarchy", "SharePoint")) { hierarchy = GetHierarchy(); }
                        using (RepositoryTiming.Scope("BuildHierarchy", "SharePoint")) { BuildHierarchy(hierarchy); }
                        // GetTemplates is called for its effect on _templates; the list it returns
                        // is not kept here.
                        using (RepositoryTiming.Scope("GetTemplates", "SharePoint")) { GetTemplates(); }
                        foreach (var item in _allItems)
                        {
                            result.Add(item);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Content-type cache keyed by the formatted, lowercased content type id. It is static, so
        /// every instance and every GetTemplates call adds to the same entries, and ReInit replaces
        /// it with an empty dictionary.
        /// </summary>
        private static Dictionary<string, BaseModel> _templates = new Dictionary<string, BaseModel>();

        /// <summary>
        /// Build Site↔Web↔List↔Item hierarchy.
        /// </summary>
        public List<BaseModel> BuildHierarchy(DataTable dataTable)
        {
            // New nodes go into the existing _allItems and AllItemsByKey rather than into new
            // collections.
            if (_allItems == null) _allItems = new List<BaseModel>();
            if (AllItemsByKey == null) AllItemsByKey = new Dictionary<string, BaseModel>();

            // map is local to this call and keyed by the raw id strings from the row. There is one
            // row per item, so a list's data repeats for each of its items, but map ensures each
            // site, web, list and item is created only once. roots collects site nodes only.
            var map = new Dictionary<string, BaseModel>();
            var roots = new List<BaseModel>();

            foreach (DataRow row in dataTable.Rows)
            {
                var siteId = row["SiteID"].ToString();
                string webId = row["WebID"] != DBNull.Value ? row["WebID"].ToString() : null;
                string parentWebId = row["ParentWebId"] != DBNull.Value ? row["ParentWebId"].ToString() : null;
                string listId = row["ListID"] != DBNull.Value ? row["ListID"].ToString() : null;
                string itemId = row["ItemID"] != DBNull.Value ? row["ItemID"].ToString() : null;
                var siteURL = row["SiteURL"].ToString();
                string weburl = row["WebURL"] != DBNull.Value ? row["WebURL"].ToString() : null;
                string listName = row["ListName"] != DBNull.Value ? row["ListName"].ToString() : null;
                string itemTitle = row["ItemTitle"] != DBNull.Value ? row["ItemTitle"].ToString() : null;
                var contentTypes = row["ContentTypes"] as byte[];
                var fieldsRaw = row["Fields"] as byte[];

                string contentTypesXml = string.Empty;
                string fieldsXmlRaw = string.Empty;

                // A site node's Id is the lowercased site id and its ParentId is null, which is
                // how CalculateAllStatistics finds roots. It is added to _allItems even when
                // AllItemsByKey already holds that id.
                if (!map.ContainsKey(siteId))
                {
                    var site = new BaseModel(this)
                    {
                        Id = siteId?.ToLower(),
                        ParentId = null,
                        Name = "Root Site",
                        TemplateName = "Site"
                    };
                    map[siteId] = site;
                    roots.Add(site);
                    _allItems.Add(site);
                    if (!AllItemsByKey.ContainsKey(site.Id?.ToLower()))
                        AllItemsByKey.Add(site.Id?.ToLower(), site);
                }

                // A web's ParentId is its parent web id when ParentWebId is set, otherwise the
                // site id, both lowercased. Whatever the ParentId, the web is added to the
                // Children of its site node, so nested webs sit side by side under the site in the
                // tree.
                if (!string.IsNullOrEmpty(webId) && !map.ContainsKey(webId))
                {
                    var web = new BaseModel(this)
                    {
                        Id = webId,
                        ParentId = parentWebId == null ? siteId.ToLower() : parentWebId.ToLower(),
                        Name = weburl,
                        TemplateName = "Subsite"
                    };
                    map[webId] = web;
                    map[siteId].Children.Add(web);
                    if (!AllItemsByKey.ContainsKey(web.Id?.ToLower()))
                    {
                        AllItemsByKey.Add(web.Id?.ToLower(), web);
                        _allItems.Add(web);
                    }
                }

                // A list hangs under its web, or under the site when the row has no web. Its
                // Fields come from the tp_Fields blob when that yields entries with a column
                // mapping, otherwise from the content type blob.
                if (!string.IsNullOrEmpty(listId) && !map.ContainsKey(listId))
                {
                    var list = new BaseModel(this)
                    {
                        Id = listId,
                        ParentId = webId ?? siteId,
                        Name = listName,
                        TemplateName = "List"
                    };
                    // Blobs of 14 bytes or less are skipped, because DecompressContentType drops a
                    // 14-byte header. Text before the first FieldRef tag, or failing that the
                    // first Field tag, is cut off before parsing; for example, with two characters
                    // of leading text, parsing starts at index 2. Decompression errors are not
                    // caught here, so a bad blob ends the whole load.
                    if (fieldsRaw != null && fieldsRaw.Length > 14)
                    {
                        fieldsXmlRaw = DecompressContentType(fieldsRaw);
                        int schemaStart = fieldsXmlRaw.IndexOf("<FieldRef", StringComparison.OrdinalIgnoreCase);
                        if (schemaStart < 0) schemaStart = fieldsXmlRaw.IndexOf("<Field", StringComparison.OrdinalIgnoreCase);
                        if (schemaStart >= 0)
                        {
                            string fieldsXml = fieldsXmlRaw.Substring(schemaStart);
                            list.Fields = BuildListFieldsFromSchema(fieldsXml);
                        }
                    }
                    // Fields parsed from content types carry Id and Name but no FieldMapping, so
                    // the items of such a list keep their raw column names in LoadItemFields.
                    if ((list.Fields == null || list.Fields.Count == 0) && contentTypes != null && contentTypes.Length > 14)
                    {
                        contentTypesXml = DecompressContentType(contentTypes);
                        list.Fields = ExtractFieldsFromContentType(contentTypesXml);
                    }

                    map[listId] = list;
                    map[webId ?? siteId].Children.Add(list);
                    if (!AllItemsByKey.ContainsKey(list.Id?.ToLower()))
                    {
                        AllItemsByKey.Add(list.Id?.ToLower(), list);
                        _allItems.Add(list);
                    }
                }

                // An item node uses the list id as both ParentId and TemplateId and the list name
                // as TemplateName; the one-argument LoadItemFields uses TemplateId to find the
                // list and its column mapping.
                if (!string.IsNullOrEmpty(itemId) && !map.ContainsKey(itemId))
                {
                    var item = new BaseModel(this)
                    {
                        Id = itemId,
                        ParentId = listId,
                        Name = itemTitle,
                        TemplateName = listName,
                        TemplateId = listId
                    };
                    // Runs one query against AllUserData per item, so load time grows with the
                    // item count. A new list node is added to _allItems above this call, which
                    // lets LoadItemFields find the list's Fields.
                    LoadItemFields(item);
                    map[itemId] = item;
                    map[listId].Children.Add(item);
                    if (!AllItemsByKey.ContainsKey(item.Id?.ToLower()))
                    {
                        AllItemsByKey.Add(item.Id?.ToLower(), item);
                        _allItems.Add(item);
                    }
                }
            }

            return roots;
        }

        // Normalize SharePoint GUID string: remove braces and whitespace then lowercase.
        private static string NormalizeGuid(string id)
        {
            // Null, empty and N/A come back unchanged. Only the outer whitespace is trimmed; for
            // example, an input of AB-CD in braces with a trailing space becomes ab-cd.
            if (string.IsNullOrEmpty(id) || id == "N/A") return id;
            return id.Replace("{", "").Replace("}", "").Trim().ToLowerInvariant();
        }

        // Parses the FieldRef/Field entries inside the list's Fields XML into FieldModel entries.
        private List<FieldModel> BuildListFieldsFromSchema(string fieldsXml)
        {
            // Blank input gives an empty list. Any exception while parsing switches to the regex
            // path, which sets every Id to N/A.
            var result = new List<FieldModel>();
            if (string.IsNullOrWhiteSpace(fieldsXml)) return result;

            try
            {
                // Wrap fieldsXml in a root to make it a valid XML document for parsing.
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml($"<Root>{fieldsXml}</Root>");
                var nodes = doc.SelectNodes("//FieldRef | //Field");
                if (nodes != null)
                {
                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        // Only elements that have both a name (from Name, then Ref, then
                        // StaticName) and a ColName become entries. For example, a Field with Name
                        // Title and ColName nvarchar1 gives Name and FieldName Title and
                        // FieldMapping nvarchar1. The id comes from ID or Id and is N/A when both
                        // are missing.
                        var name = node.Attributes["Name"]?.Value ?? node.Attributes["Ref"]?.Value ?? node.Attributes["StaticName"]?.Value;
                        var col = node.Attributes["ColName"]?.Value;
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(col))
                        {
                            var id = node.Attributes["ID"]?.Value ?? node.Attributes["Id"]?.Value ?? "N/A";
                            result.Add(new FieldModel { Id = id, Name = name, FieldName = name, FieldMapping = col, Language = "EN" });
                        }
                    }
                }
            }
            catch
            {
                // Fallback to regex in case the XML fragment is malformed for strict parsing.
                var pattern = "<(?:FieldRef|Field)\\s+[^>]*?Name=\"([^\"]+)\"[^>]*?ColName=\"([^\"]+)\"[^>]*/?>";
                // The regex matches only when Name comes before ColName inside one tag; Ref and
                // StaticName are not read on this path.
                var matches = System.Text.RegularExpressions.Regex.Matches(fieldsXml, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    if (!m.Success || m.Groups.Count < 3) continue;
                    var name = m.Groups[1].Value;
                    var col = m.Groups[2].Value;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(col))
                        result.Add(new FieldModel { Id = "N/A", Name = name, FieldName = name, FieldMapping = col, Language = "EN" });
                }

                // Also try matching ColName before Name ordering, as some XMLs use that order.
                if (result.Count == 0)
                {
                    // This second pass runs only when the first found nothing, so a fragment that
                    // mixes attribute orders yields just the tags with Name first.
                    pattern = "<(?:FieldRef|Field)\\s+[^>]*?ColName=\"([^\"]+)\"[^>]*?Name=\"([^\"]+)\"[^>]*/?>";
                    var colNameFirstMatches = System.Text.RegularExpressions.Regex.Matches(fieldsXml, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    foreach (System.Text.RegularExpressions.Match m in colNameFirstMatches)
                    {
                        if (!m.Success || m.Groups.Count < 3) continue;
                        var col = m.Groups[1].Value;
                        var name = m.Groups[2].Value;
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(col))
                            result.Add(new FieldModel { Id = "N/A", Name = name, FieldName = name, FieldMapping = col, Language = "EN" });
                    }
                }
            }

            return result;
        }
        // Parses ContentType XML to extract field entries for display and data loading.
        public List<FieldModel> ExtractFieldsFromContentType(string xmlContent)
        {
            // Unlike BuildListFieldsFromSchema there is no catch, so malformed XML makes LoadXml
            // throw to the caller. Only FieldRef elements are read, each one becomes an entry, and
            // a missing ID or Name is recorded as N/A.
            var fields = new List<FieldModel>();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml($"<Root>{xmlContent}</Root>"); // Wrap to fix malformed XML

            // Select all FieldRef elements
            XmlNodeList fieldNodes = xmlDoc.SelectNodes("//FieldRef");

            foreach (XmlNode field in fieldNodes)
            {
                // Extract Field ID & Name
                var id = field.Attributes["ID"]?.Value ?? "N/A";
                var name = field.Attributes["Name"]?.Value ?? "N/A";

                fields.Add(new FieldModel()
                {
                    Id = id,
                    Name = name,
                    FieldName = name,
                    Language = "EN",
                });
            }
            return fields;
        }
        public List<FieldModel> ExtractFieldMappingsFromContentType(string xmlContent)
        {
            // Reads both FieldRef and Field elements and keeps every one, even those without a
            // name or ColName; FieldMapping is null when there is no ColName attribute. Malformed
            // XML throws here as well.
            var fields = new List<FieldModel>();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml($"<Root>{xmlContent}</Root>"); // Wrap to fix malformed XML

            // Select all FieldRef and Field elements.
            XmlNodeList fieldNodes = xmlDoc.SelectNodes("//FieldRef | //Field");
            foreach (XmlNode field in fieldNodes)
            {
                var id = field.Attributes["ID"]?.Value ?? field.Attributes["Id"]?.Value ?? "N/A";
                var name = field.Attributes["Name"]?.Value ?? field.Attributes["Ref"]?.Value ?? field.Attributes["StaticName"]?.Value ?? "N/A";
                var mapping = field.Attributes["ColName"]?.Value;

                fields.Add(new FieldModel()
                {
                    Id = id,
                    Name = name,
                    FieldMapping = mapping
                });
            }
            return fields;
        }
        public override List<BaseModel> GetTemplates()
        {
            // The query casts each content type definition to XML and returns one row per
            // FieldRef, so a content type with no field references yields no row and never reaches
            // ParseContentTypes. Rows are merged into the static _templates, and the returned list
            // holds every cached template, including those added by earlier calls.
            var dsResult = new DataSet();
            var SQL = @"SELECT 
                            ct.ContentTypeId,
                            XMLTable.XMLDefinition.value('(/ContentType/@Name)[1]', 'nvarchar(255)') AS ContentTypeName,  -- Extract Content Type Name
                            fields.FieldXML.value('@ID', 'nvarchar(255)') AS FieldID,
                            fields.FieldXML.value('@Name', 'nvarchar(255)') AS FieldName,
                            fields.FieldXML.value('@Type', 'nvarchar(255)') AS FieldType
                        FROM ContentTypes ct
                        CROSS APPLY (SELECT CAST(ct.Definition AS XML) AS XMLDefinition) AS XMLTable
                        CROSS APPLY XMLTable.XMLDefinition.nodes('/ContentType/FieldRefs/FieldRef') AS fields(FieldXML)
                        ORDER BY ContentTypeName;
                        ";
            var allRoots = new List<BaseModel>();

            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = SQL;
                var dataAdapter = new SqlDataAdapter(cmd);
                dataAdapter.Fill(dsResult);
            });
            var roots = ParseContentTypes(dsResult.Tables[0]);
            foreach (var root in roots)
            {
                allRoots.Add(root);
            }
            return allRoots;
        }

        /// <summary>
        /// Returns the cached list itself and loads it on first use, so changes to the returned
        /// list change the shared cache.
        /// </summary>
        public override List<BaseModel> GetItems()
        {
            return AllItems;
        }

        public override List<BaseModel> GetFields()
        {
            return new List<BaseModel>();
        }

        public List<BaseModel> ParseContentTypes(DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Rows)
            {
                var contentTypeName = row["ContentTypeName"]?.ToString();
                var fieldId = row["FieldID"]?.ToString();
                var fieldName = row["FieldName"]?.ToString();
                var fieldType = row["FieldType"]?.ToString();

                var ct = ParseContentTypeId(row["ContentTypeId"])?.ToLower();

                if (!String.IsNullOrWhiteSpace(ct))
                {
                    // Rows are grouped by the formatted, lower-cased ID, and the first row's name
                    // names the group. Each row with both a field ID and a name adds one child,
                    // unless an earlier row or call added that field ID. DBNull cells become empty
                    // strings through ToString and are skipped.
                    if (!_templates.TryGetValue(ct, out var item))
                    {
                        item = new BaseModel(this) { Id = ct, Name = contentTypeName, TemplateName = contentTypeName };
                        _templates[ct] = item;
                    }
                    if (!String.IsNullOrWhiteSpace(fieldId) && !String.IsNullOrWhiteSpace(fieldName) && !item.Children.Any(c => c.Id == fieldId))
                        item.Children.Add(new BaseModel(this) { Id = fieldId, Name = fieldName, TemplateName = "Field" });

                }
            }

            // The returned list is a snapshot of the values; the template models in it are the
            // same objects held by _templates.
            return _templates.Values.ToList();
        }

        string ParseContentTypeId(object contentTypeIdObj)
        {
            // Null or DBNull gives an empty string, which ParseContentTypes skips. A byte array is
            // written as 0x plus two uppercase hex digits per byte and then passed through
            // FormatContentTypeId; any other value is returned through ToString unchanged.
            if (contentTypeIdObj == null || contentTypeIdObj == DBNull.Value) return string.Empty;

            // The value might be returned as a byte[] or string depending on the query
            if (contentTypeIdObj is byte[] hexData)
            {
                var sb = new StringBuilder("0x");

                foreach (byte b in hexData)
                    sb.Append(b.ToString("X2"));

                var contentTypeIdHex = sb.ToString();
                return FormatContentTypeId(contentTypeIdHex);
            }

            return contentTypeIdObj.ToString();
        }

        string FormatContentTypeId(string hexId)
        {
            // Example: the bytes 01 01 00 followed by the sixteen bytes 00 to 0F give a rawHex of
            // 38 characters. The loop takes 01 (index 2), then takes 01 (index 4), sees 00 at
            // index 4 with more than 32 characters left, skips it and formats the next 32 as a
            // GUID, giving 010103020100-0504-0706-0809-0A0B0C0D0E0F. Input without the 0x prefix
            // is returned as it is.
            if (string.IsNullOrWhiteSpace(hexId) || !hexId.StartsWith("0x")) return hexId;

            var formattedParts = new List<string>();

            // Remove "0x" prefix
            string rawHex = hexId.Substring(2);

            int index = 0;
            // Each pass takes one byte as two hex characters. A following 00 counts as a separator
            // only when more than 32 characters remain after the current index, and then the 32
            // characters after it are formatted as one GUID. Hex built from bytes has even length,
            // so each pass moves the index forward and the loop ends.
            while (index < rawHex.Length)
            {
                // Extract first byte (usually part of ID)
                if (index + 2 <= rawHex.Length)
                {
                    string singleByte = rawHex.Substring(index, 2);
                    formattedParts.Add(singleByte);
                    index += 2;
                }

                // Extract first GUID-like structure
                if (index < rawHex.Length - 32 && rawHex.Substring(index, 2) == "00")
                {
                    index += 2; // Skip the 00 byte
                    if (index + 32 <= rawHex.Length)
                    {
                        string guidHex = rawHex.Substring(index, 32);
                        string formattedGuid = FormatGuid(guidHex);
                        formattedParts.Add(formattedGuid);
                        index += 32;
                    }
                }
            }

            return string.Join("", formattedParts);
        }
        // Converts a 32-character hex GUID to SharePoint's expected format
        string FormatGuid(string hex)
        {
            // The first three groups are byte-reversed and the last two kept in order, the same
            // layout Guid.ToByteArray uses. With hex 000102030405060708090A0B0C0D0E0F the result
            // is 03020100-0504-0706-0809-0A0B0C0D0E0F. Any length other than 32 is returned
            // unchanged.
            if (hex.Length != 32) return hex; // Not a valid GUID

            return ($"{hex.Substring(6, 2)}{hex.Substring(4, 2)}{hex.Substring(2, 2)}{hex.Substring(0, 2)}-" +
                   $"{hex.Substring(10, 2)}{hex.Substring(8, 2)}-" +
                   $"{hex.Substring(14, 2)}{hex.Substring(12, 2)}-" +
                   $"{hex.Substring(16, 4)}-" +
                   $"{hex.Substring(20, 12)}").ToUpper();
        }


        /// <summary>
        /// Parses the content type ids of an item when any are given.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemContentTypeIds"></param>
        public void LoadItemFields(BaseModel item, byte[] itemContentTypeIds)
        {
            if (itemContentTypeIds != null && itemContentTypeIds.Length != 0)
            {
                var contentTypeIdHex = ParseContentTypeId(itemContentTypeIds);
            }
        }

        public void InitAllItems()
        {
            // Reading AllItems here triggers the load after ReInit. A load that found no rows
            // leaves an empty list, which is not loaded again from here.
            if (_allItems == null && this.AllItems != null)
            {
                var loadedCount = this.AllItems?.Count;
            }

            // Ids and ParentIds are lowercased and trimmed for the keys. A duplicate id keeps the
            // node that was indexed first. A node with a null Id fails on the dictionary call, and
            // the catch below rethrows that failure with the id in the message.
            foreach (BaseModel item in _allItems)
            {
                try
                {
                    if (!AllItemsByKey.ContainsKey(item.Id?.ToLower().Trim()))
                    {
                        AllItemsByKey.Add(item.Id?.ToLower().Trim(), item);
                    }
                    if (item.ParentId != null)
                    {
                        if (!_allParentsByKey.ContainsKey(item.ParentId?.ToLower()?.Trim()))
                        {
                            _allParentsByKey.Add(item.ParentId?.ToLower()?.Trim(), new List<BaseModel>());
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error in initializing all items for ID: " + item?.Id, ex);
                }
            }
        }

        public byte[] ReadFile(Guid blobId)
        {
            var combinedArrays = new List<byte>();
            WithNewConnection(con =>
            {
                var command = con.CreateCommand();
                // @Docs_Id is blobId and @DocSiteId the site that holds it. @ChunkSize is the
                // largest INT, so the SUBSTRING branch applies only to content longer than
                // 2147483647 bytes.
                var commandText = @"
                                        DECLARE @ChunkSize INT
                                        DECLARE @DocSiteId UNIQUEIDENTIFIER
                                        DECLARE @Level NVARCHAR
                                        DECLARE @StreamPartition INT

                                        SET @ChunkSize = 2147483647
                                        SET @DocSiteId = (SELECT TOP 1 SiteId FROM AllDocs WHERE Id = @Docs_Id)
                                        SET @Level = 1
                                        SET @StreamPartition = 1
                                        SET @StreamPartition = 0


                                        SELECT TOP(2147483647)
                                            DS.ExpirationUTC, DS.DocId, DS.SiteId, DS.Partition, DS.BSN, DTS.StreamId, DS.Type, DS.Size, 
                                            CASE WHEN DS.Size > @ChunkSize AND DS.Content IS NOT NULL 
                                                THEN SUBSTRING(DS.Content, 1, @ChunkSize) 
                                                ELSE DS.Content 
                                            END, 
                                            dbo.fn_RbsReference(DS.RbsId), DS.ABSId, DS.ABSInfo, NULL, DS.ABSLocatorID
                                        FROM
                                            TVF_DocsToStreams_SiteDocHistVerLvlPart(@DocSiteId, @Docs_Id, 0, @Level, @StreamPartition) AS DTS
                                        CROSS APPLY
                                            TVF_DocStreams_CI(DTS.SiteId, DTS.DocId, DTS.Partition, DTS.BSN) AS DS";
                
                command.CommandText = commandText;
                command.Parameters.Add(new SqlParameter("@Docs_Id", blobId));
                var dataAdapter = new SqlDataAdapter(command);
                var dataSet = new DataSet();
                dataAdapter.Fill(dataSet);

                // The command returns one row per stored stream part of the document. The content
                // column of every row (index 8, the CASE result) is appended in the order the rows
                // arrive, and when no rows match an empty array is returned.
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    combinedArrays.AddRange(((byte[])(row[8])));
                }
            });
            return combinedArrays.ToArray();
        }

        public static int FindContentStartPosition(byte[] contentBytes, string fileExtension = null)
        {
            // Scans for the four-byte marker 03 03 00 00 and checks the bytes right after each
            // hit, earliest hit first. For .png in any case, the next two bytes must be N and 05,
            // and the result is just past them. Otherwise the next byte must be 15 or 09, and the
            // result is just past that byte. Input under 10 bytes, or without a qualifying hit,
            // gives -1.
            if (contentBytes == null || contentBytes.Length < 10) return -1;
            byte[] targetSequence = new byte[] { 0x03, 0x03, 0x00, 0x00 };
            int[] foundPositions = FindAllSequences(contentBytes, targetSequence);
            if (foundPositions.Length == 0) return -1;
            bool isPng = !String.IsNullOrEmpty(fileExtension) && fileExtension.Equals(".png", StringComparison.OrdinalIgnoreCase);
            foreach (var pos in foundPositions)
            {
                int checkPos = pos + targetSequence.Length;
                // Example: a marker at 100 puts checkPos at 104. With 0x15 there, a non-PNG call
                // returns 105; with N at 104 and 0x05 at 105, a PNG call returns 106. At least two
                // bytes must follow the marker even when only one is checked.
                if (checkPos + 1 < contentBytes.Length)
                {
                    byte nextByte = contentBytes[checkPos];
                    if (isPng)
                    {
                        if (nextByte == 'N' && checkPos + 1 < contentBytes.Length && contentBytes[checkPos + 1] == 0x05)
                        {
                            return checkPos + 2;
                        }
                    }
                    else if (nextByte == 0x15 || nextByte == 0x09)
                    {
                        return checkPos + 1;
                    }
                }
            }
            return -1;
        }

        private static int[] FindAllSequences(byte[] array, byte[] sequence)
        {
            var matches = new System.Collections.Generic.List<int>();
            // Tests every start position, so overlapping hits are all reported in ascending order;
            // an array shorter than the sequence gives no hits.
            for (int i = 0; i <= array.Length - sequence.Length; i++)
            {
                bool isMatch = true;
                for (int j = 0; j < sequence.Length; j++)
                {
                    if (array[i + j] != sequence[j]) { isMatch = false; break; }
                }
                if (isMatch) matches.Add(i);
            }
            return matches.ToArray();
        }

        private static int FindSequence(byte[] array, byte[] sequence)
        {
            // Returns the first hit of FindAllSequences, or -1, after scanning the whole array.
            var all = FindAllSequences(array, sequence);
            return all.Length > 0 ? all[0] : -1;
        }
        public void ChangeFile(Guid blobId, string fileBase64)
        {
            // Expects a data URL, a header then a comma then Base64, and decodes only the text
            // between the first and second comma. Input without a comma throws
            // IndexOutOfRangeException, and invalid Base64 throws FormatException before the
            // database is touched.
            byte[] blob = Convert.FromBase64String(fileBase64.Split(',')[1]);
            UpdateImageInDb(blobId, blob);
        }
        private void UpdateImageInDb(Guid blobId, byte[] imageBytes)
        {
            // Overwrites Data on the Blobs row with this BlobId; when no row matches, nothing
            // changes and no error is raised.
            string query = "UPDATE Blobs SET Data = @Data WHERE BlobId = @BlobId";
            WithNewConnection(connection =>
            {
                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@BlobId", blobId);
                    command.Parameters.AddWithValue("@Data", imageBytes);
                    command.ExecuteNonQuery();
                }
            });
        }

        public string DecompressContentType(byte[] compressedContentType, bool hasSPHeaders = true)
        {
            // The 14-byte minimum applies even when hasSPHeaders is false. With headers, the first
            // 14 bytes are skipped and the rest is read as raw DEFLATE, without a zlib wrapper,
            // and decoded as UTF-8 text. Any failure while inflating or decoding is rethrown as
            // InvalidOperationException with the cause inside.
            if (compressedContentType == null || compressedContentType.Length < 14)
                throw new ArgumentException("Invalid compressed content type data.");
            int headerOffset = 14;
            if (!hasSPHeaders) headerOffset = 0;
            try
            {
                using (var ms = new MemoryStream(compressedContentType, headerOffset, compressedContentType.Length - headerOffset))
                using (var deflateStream = new DeflateStream(ms, CompressionMode.Decompress))
                using (var reader = new StreamReader(deflateStream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex) { throw new InvalidOperationException("Decompression failed.", ex); }
        }



        /// <summary>
        /// Gets the schema XML (tp_Fields) for a SharePoint list by list ID so column mappings can be used when loading items.
        /// </summary>
        public List<FieldModel> GetListSchemaFields(string listId)
        {
            // Uses only the tp_Fields half of GetListSchemaXml and trims it the same way
            // BuildHierarchy does, from the first FieldRef tag or else the first Field tag. An
            // unknown list id, a blob of 14 bytes or less, or a schema with neither tag gives an
            // empty list; decompression errors propagate.
            var schema = GetListSchemaXml(listId);
            var fieldsXml = schema.Item1;
            if (string.IsNullOrWhiteSpace(fieldsXml))
                return new List<FieldModel>();

            int schemaStart = fieldsXml.IndexOf("<FieldRef", StringComparison.OrdinalIgnoreCase);
            if (schemaStart < 0)
                schemaStart = fieldsXml.IndexOf("<Field", StringComparison.OrdinalIgnoreCase);
            if (schemaStart < 0)
                return new List<FieldModel>();

            return BuildListFieldsFromSchema(fieldsXml.Substring(schemaStart));
        }

        /// <summary>
        /// SharePoint: total item count from AllUserData (without materializing hierarchy).
        /// </summary>
        public int GetTotalItemCount()
        {
            using (RepositoryTiming.Scope("GetTotalItemCount", "SharePoint"))
            {
                return GetTotalItemCountImpl();
            }
        }

        private int GetTotalItemCountImpl()
        {
            int count = 0;
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                // Counts AllUserData rows whose tp_DeleteTransactionId is null or 0x0, straight
                // from the table, without building the tree or touching the cache.
                cmd.CommandText = "SELECT COUNT(*) FROM AllUserData WHERE (tp_DeleteTransactionId IS NULL OR tp_DeleteTransactionId = 0x0)";
                count = Convert.ToInt32(cmd.ExecuteScalar());
            });
            return count;
        }

        /// <summary>
        /// SharePoint: return sites from content database (root site + webs) for Explorer grid.
        /// </summary>
        public List<object> GetSitesFromContentDb()
        {
            using (RepositoryTiming.Scope("GetSitesFromContentDb", "SharePoint"))
            {
                return GetSitesFromContentDbImpl();
            }
        }

        private List<object> GetSitesFromContentDbImpl()
        {
            var result = new List<object>();
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                // Two result sets come back in one batch: sites first, then webs, each ordered by
                // URL. The reader walks them in that order, so the site URL map is complete before
                // any web is checked.
                cmd.CommandText = @"
                    SELECT s.Id AS SiteId, s.FullUrl AS SiteUrl
                    FROM AllSites s
                    ORDER BY s.FullUrl;
                    SELECT w.Id AS WebId, w.SiteId, w.FullUrl AS WebUrl, w.ParentWebId
                    FROM AllWebs w
                    ORDER BY w.FullUrl;";
                using (var reader = cmd.ExecuteReader())
                {
                    var siteIdToUrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    while (reader.Read())
                    {
                        var siteId = reader["SiteId"]?.ToString();
                        var siteUrl = reader["SiteUrl"]?.ToString() ?? "/";
                        if (!string.IsNullOrEmpty(siteId))
                        {
                            // Each site becomes one row named Root Site with dash placeholders; a
                            // site without an id is left out and is also missing from the URL map.
                            result.Add(new { name = "Root Site", template = "—", url = siteUrl, language = "—", version = "—" });
                            siteIdToUrl[siteId] = siteUrl;
                        }
                    }
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            var webUrl = reader["WebUrl"]?.ToString();
                            if (string.IsNullOrEmpty(webUrl)) continue;
                            var webSiteId = reader["SiteId"]?.ToString();
                            // A web whose site id is not in the map is compared against a single
                            // slash. Webs whose URL equals their site URL, ignoring trailing
                            // slashes, are skipped, so only the other webs follow the site rows.
                            var parentSiteUrl = siteIdToUrl.TryGetValue(webSiteId ?? "", out var su) ? su : "/";
                            if (webUrl == parentSiteUrl || string.Equals(webUrl?.TrimEnd('/'), parentSiteUrl?.TrimEnd('/'))) continue;
                            // The name is the last path segment: /team/projects/ gives projects. A
                            // URL made only of slashes has no segment, so the URL itself is used
                            // as the name.
                            var name = webUrl.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? webUrl;
                            result.Add(new { name = name, template = "—", url = webUrl, language = "—", version = "—" });
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// SharePoint: one row per content type from AllLists.tp_ContentTypes, with site/web/list and item count.
        /// </summary>
        public List<object> GetContentTypesWithFields()
        {
            using (RepositoryTiming.Scope("GetContentTypesWithFields", "SharePoint"))
            {
                return GetContentTypesWithFieldsImpl();
            }
        }

        private List<object> GetContentTypesWithFieldsImpl()
        {
            var result = new List<object>();
            var itemCountByList = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            WithNewConnection(con =>
            {
                // The first query counts live rows per list to give the item counts; the same
                // command object is then reused for the list query once the first reader is
                // disposed.
                var cmd = con.CreateCommand();
                cmd.CommandText = @"
                    SELECT tp_ListId, COUNT(*) AS Cnt
                    FROM AllUserData
                    WHERE (tp_DeleteTransactionId IS NULL OR tp_DeleteTransactionId = 0x0)
                    GROUP BY tp_ListId";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var listId = reader["tp_ListId"]?.ToString();
                        var cnt = Convert.ToInt32(reader["Cnt"]);
                        if (!string.IsNullOrEmpty(listId)) itemCountByList[listId] = cnt;
                    }
                }
                cmd.CommandText = @"
                    SELECT l.tp_ID AS ListId, l.tp_Title AS ListTitle, s.FullUrl AS SiteUrl, w.FullUrl AS WebUrl, l.tp_Fields AS FieldsRaw, l.tp_ContentTypes AS ContentTypesRaw
                    FROM AllLists l
                    JOIN AllWebs w ON l.tp_WebId = w.Id
                    JOIN AllSites s ON w.SiteId = s.Id
                    ORDER BY s.FullUrl, w.FullUrl, l.tp_Title";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var listId = reader["ListId"]?.ToString();
                        var listTitle = reader["ListTitle"]?.ToString() ?? "List";
                        var siteUrl = reader["SiteUrl"]?.ToString() ?? "";
                        var webUrl = reader["WebUrl"]?.ToString() ?? "";
                        var fieldsRaw = reader["FieldsRaw"] as byte[];
                        var contentTypesRaw = reader["ContentTypesRaw"] as byte[];

                        // Decompression errors are swallowed here and leave the XML null, so a
                        // damaged blob only yields fewer content types, or none, for that list.
                        string fieldsXmlRaw = null;
                        string contentTypesXml = null;
                        if (fieldsRaw != null && fieldsRaw.Length > 14)
                        {
                            try { fieldsXmlRaw = DecompressContentType(fieldsRaw); } catch { }
                        }
                        if (contentTypesRaw != null && contentTypesRaw.Length > 14)
                        {
                            try { contentTypesXml = DecompressContentType(contentTypesRaw); } catch { }
                        }

                        // Example: site URL /, web URL team/ and title Docs give a webPath of
                        // /team/ and a url of /team/Docs. Lists without live items get a count of
                        // 0.
                        var webPath = string.IsNullOrEmpty(webUrl) ? siteUrl : siteUrl.TrimEnd('/') + "/" + webUrl.TrimStart('/');
                        var fullUrl = webPath.TrimEnd('/') + "/" + (listTitle ?? "").Trim();
                        var itemCount = !string.IsNullOrEmpty(listId) && itemCountByList.TryGetValue(listId, out var cntVal) ? cntVal : 0;

                        // Types declared in the list's own schema fill in for FieldRefs that carry
                        // no type of their own.
                        var fieldTypeByName = BuildFieldTypeMapFromSchema(fieldsXmlRaw);
                        var contentTypes = ParseContentTypesFromListXml(contentTypesXml, fieldTypeByName);
                        foreach (var ct in contentTypes)
                        {
                            // One row per content type of the list, all sharing the list's URL and
                            // item count; isCustom is the inverse of IsSystemContentType.
                            result.Add(new { name = ct.Name, url = fullUrl, items = itemCount, isCustom = !IsSystemContentType(ct.Name), fields = ct.Fields });
                        }
                        // A list with no parsable content types still gets one row, named after
                        // the list and marked custom, holding the schema fields that have a column
                        // mapping.
                        if (contentTypes.Count == 0)
                        {
                            var fieldsFromSchema = BuildFieldsFromSchemaOnly(fieldsXmlRaw);
                            result.Add(new { name = listTitle, url = fullUrl, items = itemCount, isCustom = true, fields = fieldsFromSchema });
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns true if the content type name denotes a SharePoint system entity
        /// (an empty name, Folder, System or a name starting with an underscore).
        /// </summary>
        private static bool IsSystemContentType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            // Names are trimmed and compared ignoring case, so folder with surrounding spaces
            // counts as a system name while Folders does not.
            var trimmed = name.Trim();
            return trimmed.Equals("Folder", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("System", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("_", StringComparison.OrdinalIgnoreCase);
        }
        private Dictionary<string, string> BuildFieldTypeMapFromSchema(string fieldsXml)
        {
            // The first entry for a name wins. Its type is read from Type, FieldType or FType, and
            // is an empty string when none is set. Unlike BuildListFieldsFromSchema, elements
            // without ColName are included. A parse error returns whatever was collected, which is
            // nothing when LoadXml itself fails.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(fieldsXml)) return map;
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml($"<Root>{fieldsXml}</Root>");
                var nodes = doc.SelectNodes("//FieldRef | //Field");
                if (nodes != null)
                {
                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        var name = node.Attributes["Name"]?.Value ?? node.Attributes["Ref"]?.Value ?? node.Attributes["StaticName"]?.Value;
                        var type = node.Attributes["Type"]?.Value ?? node.Attributes["FieldType"]?.Value ?? node.Attributes["FType"]?.Value;
                        if (!string.IsNullOrEmpty(name) && !map.ContainsKey(name))
                            map[name] = type ?? "";
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Holds one parsed content type for GetContentTypesWithFields; Fields holds anonymous
        /// objects with a name and a type.
        /// </summary>
        private class ContentTypeInfo
        {
            public string Name;
            public List<object> Fields; // anonymous name/type entries
        }

        private List<ContentTypeInfo> ParseContentTypesFromListXml(string contentTypesXml, Dictionary<string, string> fieldTypeByName)
        {
            var result = new List<ContentTypeInfo>();
            // Blank XML gives an empty list. A parse error ends with the content types collected
            // so far, none when LoadXml itself fails.
            if (string.IsNullOrWhiteSpace(contentTypesXml)) return result;
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml($"<Root>{contentTypesXml}</Root>");
                var nodes = doc.SelectNodes("//ContentType");
                if (nodes == null) return result;
                foreach (System.Xml.XmlNode ctNode in nodes)
                {
                    // A content type without Name falls back to its ID attribute and is dropped
                    // when both are blank. Each FieldRef below it, at any depth, becomes a name
                    // and type pair. Blank names are dropped, and a missing type is looked up in
                    // the schema map or else left as an empty string.
                    var ctName = ctNode.Attributes["Name"]?.Value ?? ctNode.Attributes["ID"]?.Value;
                    if (string.IsNullOrWhiteSpace(ctName)) continue;
                    var fieldRefs = ctNode.SelectNodes(".//FieldRef") ?? ctNode.SelectNodes("FieldRefs/FieldRef");
                    var fields = new List<object>();
                    if (fieldRefs != null)
                    {
                        foreach (System.Xml.XmlNode frNode in fieldRefs)
                        {
                            var fName = frNode.Attributes["Name"]?.Value ?? frNode.Attributes["Ref"]?.Value ?? frNode.Attributes["StaticName"]?.Value;
                            if (string.IsNullOrWhiteSpace(fName)) continue;
                            var fType = frNode.Attributes["Type"]?.Value ?? frNode.Attributes["FieldType"]?.Value;
                            if (string.IsNullOrEmpty(fType) && fieldTypeByName != null && fieldTypeByName.TryGetValue(fName, out var t))
                                fType = t;
                            fields.Add(new { name = fName, type = fType ?? "" });
                        }
                    }
                    var ctInfo = new ContentTypeInfo { Name = ctName, Fields = fields };
                    result.Add(ctInfo);
                }
            }
            catch { }
            return result;
        }

        private List<object> BuildFieldsFromSchemaOnly(string fieldsXml)
        {
            var result = new List<object>();
            if (string.IsNullOrWhiteSpace(fieldsXml)) return result;
            // Entries come from BuildListFieldsFromSchema, so only fields with a ColName appear.
            // Their types come from the type map built from the same XML, with an empty string
            // when the name is missing there.
            var list = BuildListFieldsFromSchema(fieldsXml);
            var typeMap = BuildFieldTypeMapFromSchema(fieldsXml);
            foreach (var f in list)
            {
                var name = f.Name ?? f.FieldName;
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var type = typeMap.TryGetValue(name, out var t) ? t : "";
                result.Add(new { name, type });
            }
            return result;
        }

        /// <summary>Returns the list's tp_Fields (schema) and tp_ContentTypes XML for a list ID so columns can be mapped on item load.</summary>
        public (string fieldsXml, string contentTypesXml) GetListSchemaXml(string listId)
        {
            // Both blobs stay null when the list id has no row or its web is missing from AllWebs.
            // Each XML part is null when its blob is 14 bytes or less, and a decompression error
            // propagates to the caller.
            byte[] fieldsRaw = null, contentTypesRaw = null;
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT tp_Fields, tp_ContentTypes FROM AllLists l JOIN AllWebs w ON l.tp_WebId = w.Id WHERE l.tp_ID = @ListId";
                cmd.Parameters.AddWithValue("@ListId", listId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        fieldsRaw = reader["tp_Fields"] as byte[];
                        contentTypesRaw = reader["tp_ContentTypes"] as byte[];
                    }
                }
            });
            string fieldsXml = null, contentTypesXml = null;
            if (fieldsRaw != null && fieldsRaw.Length > 14)
            {
                fieldsXml = DecompressContentType(fieldsRaw, hasSPHeaders: true);
            }
            if (contentTypesRaw != null && contentTypesRaw.Length > 14)
            {
                contentTypesXml = DecompressContentType(contentTypesRaw, hasSPHeaders: true);
            }
            return (fieldsXml, contentTypesXml);
        }

        public void WithNewConnection(Action<SqlConnection> command)
        {
            // Opens a fresh connection for each call and closes it in finally, so the connection
            // is released even when the action throws. Readers and commands must be used inside
            // the action, because the connection is closed as soon as the action returns.
            var cnn = new SqlConnection();
            cnn.ConnectionString = this.ConnectionString;
            try
            {
                cnn.Open();
                command.Invoke(cnn);
            }
            finally
            {
                cnn.Close();
            }
        }

        private List<T> FromStringCommand<T>(string command, params SqlParameter[] parameters)
        {
            var result = new List<T>();
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                // Parameters are attached before the text is set, and only the first table of the
                // result is handed to BaseModel.FromDatabaseRecords.
                parameters.ToList().ForEach(p => cmd.Parameters.Add(p));
                cmd.CommandText = command;
                var adapter = new SqlDataAdapter(cmd);
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                result = BaseModel.FromDatabaseRecords<T>(dataSet.Tables[0]);
            });
            return result;
        }


        /// <summary>
        /// Deletes items from the database
        /// </summary>
        public void DeleteItem(Guid itemId)
        {
            var command = "DELETE FROM ITEMS WHERE Id = @Id";
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = command;
                cmd.Parameters.Add(new SqlParameter("@Id", itemId));
                cmd.ExecuteNonQuery();
                // Only the row in ITEMS is deleted. The matching cached model, compared
                // case-insensitively, is removed from AllItems but stays in AllItemsByKey and in
                // its parent's Children; when nothing matches, Remove gets null and changes
                // nothing.
                var item = AllItems.FirstOrDefault(i => i.Id.ToLower() == itemId.ToString().ToLower());
                AllItems.Remove(item);
            });
        }
        /// <summary>
        /// Gets one row per live item, with its site, web and list, from the database as a data table
        /// </summary>
        /// <returns></returns>
        public DataTable GetHierarchy()
        {
            DataSet ds = new DataSet();
            // Produces one row per live list item (tp_DeleteTransactionId null or 0x0000), joined
            // to its list, web and site. Because WHERE filters on the item, sites, webs and lists
            // without live items are not returned and never appear in the tree. ItemTitle is the
            // nvarchar1 element of the item's column set, or else the LeafName of the list's root
            // folder entry in AllDocs. Rows are ordered by site URL, web URL, list title and item
            // creation time.
            string hierarchyCommand = @"WITH FieldExtraction AS (
                                                -- Extract the Title field from tp_ColumnSet
                                                SELECT 
                                                    u.tp_GUID AS ItemID,
                                                    u.tp_ListId AS ListID,
                                                    TitleField.x.value('.', 'nvarchar(MAX)') AS ItemTitle
                                                FROM AllUserData u
                                                CROSS APPLY (SELECT CAST(u.tp_ColumnSet AS XML) AS XMLData) AS XMLTable
                                                CROSS APPLY XMLTable.XMLData.nodes('/nvarchar1') AS TitleField(x) -- Adjust if needed
                                            )

                                            SELECT 
                                                s.Id AS SiteID,
                                                s.FullUrl AS SiteURL,
                                                w.Id AS WebID,
                                                w.FullUrl AS WebURL,
	                                            w.ParentWebId AS ParentWebId,
                                                l.tp_ID AS ListID,
                                                l.tp_Title AS ListName,
                                                l.tp_BaseType AS ListBaseType,
                                                l.tp_Created AS ListCreatedDate,
												l.tp_ContentTypes AS ContentTypes,
                                                l.tp_Fields as Fields,
                                                d.DirName AS ListPath,  
                                                d.LeafName AS RootFolderName,
                                                u.tp_GUID AS ItemID,
	                                            u.tp_GUID as UniqueID,
                                                u.tp_Created AS ItemCreated,
                                                u.tp_Modified AS ItemModified,
                                                COALESCE(fe.ItemTitle, d.LeafName) AS ItemTitle -- Use extracted title or document name
                                            FROM AllSites s
                                            LEFT JOIN AllWebs w ON s.Id = w.SiteId
                                            LEFT JOIN AllLists l ON w.Id = l.tp_WebId
                                            LEFT JOIN AllDocs d ON l.tp_RootFolder = d.Id  -- Fetch list path
                                            LEFT JOIN AllUserData u ON l.tp_ID = u.tp_ListId  -- Fetch list items
                                            LEFT JOIN FieldExtraction fe ON u.tp_GUID = fe.ItemID  -- Map extracted titles
                                            WHERE u.tp_ID IS NOT NULL AND (u.tp_DeleteTransactionId IS NULL OR u.tp_DeleteTransactionId = 0x0000)  -- Ensure only valid items are returned
                                            ORDER BY s.FullUrl, w.FullUrl, l.tp_Title, u.tp_Created;";

            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = hierarchyCommand;
                var adapter = new SqlDataAdapter(cmd);
                adapter.Fill(ds);
            });
            return ds.Tables[0];
        }

        /// <summary>
        /// For a list item load its fields as a list of FieldModel (name/value) using the list schema columns when provided.
        /// </summary>
        public void LoadItemFields(BaseModel baseModel, List<FieldModel> schemaFields)
        {
            // Looks up the item's row by tp_GUID; when there is none, Fields is left untouched.
            // Otherwise Fields is replaced: each child element of tp_ColumnSet becomes one field,
            // named after the schema field whose FieldMapping equals the element name, ignoring
            // case.
            var itemSQL = "SELECT * FROM AllUserData WHERE tp_GUID = @ItemId";
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = itemSQL;
                cmd.Parameters.AddWithValue("ItemId", baseModel.Id);
                var adapter = new SqlDataAdapter(cmd);
                var itemDataSet = new DataSet();
                adapter.Fill(itemDataSet);
                if (itemDataSet.Tables[0].Rows.Count > 0)
                {
                    baseModel.Fields = new List<FieldModel>();
                    var columnPayload = itemDataSet.Tables[0].Rows[0]["tp_ColumnSet"];
                    if (columnPayload != null)
                    {
                        // Example: with a schema field Title mapped to nvarchar1, an nvarchar1
                        // element holding Budget becomes Name Title, Value Budget and FieldMapping
                        // nvarchar1, while an unmapped int1 element holding 5 keeps the Name int1
                        // and a null FieldMapping. A DBNull column set prints as an empty string
                        // and yields no fields, and two elements with the same name make
                        // ToDictionary throw.
                        foreach (var kv in XElement.Parse($"<Root>{columnPayload}</Root>")
                            .Elements().ToDictionary(el => el.Name.LocalName, el => el.Value))
                        {
                            var schemaField = (schemaFields ?? new List<FieldModel>())
                                .FirstOrDefault(f => string.Equals(f.FieldMapping, kv.Key, StringComparison.OrdinalIgnoreCase));
                            baseModel.Fields.Add(new FieldModel
                            {
                                Name = schemaField?.Name ?? kv.Key,
                                Value = kv.Value,
                                FieldName = schemaField?.Name ?? kv.Key,
                                Language = "En", FieldMapping = schemaField?.FieldMapping,
                            });
                        }
                    }
                    // The Id field is inserted at position 0 after the column fields are added, so
                    // it always comes first.
                    baseModel.Fields.Insert(0, new FieldModel { Name = "Id", FieldName = "Id", Value = baseModel.Id, Language = "En" });
                }
            });
        }

        // Loads the columns of an individual list item row (tp_ColumnSet XML) as FieldModel[] using 
        // the parent list's fields to map column names to field names.
        public override void LoadItemFields(BaseModel baseModel)
        {
            var itemSQL = "SELECT * FROM AllUserData WHERE tp_GUID = @ItemId";
            WithNewConnection(con =>
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = itemSQL;
                cmd.Parameters.AddWithValue("ItemId", baseModel.Id);
                var adapter = new SqlDataAdapter(cmd);
                var itemDataSet = new DataSet();
                adapter.Fill(itemDataSet);
                if (itemDataSet.Tables[0].Rows.Count > 0)
                {
                    baseModel.Fields = new List<FieldModel>();
                    var columnPayload = itemDataSet.Tables[0].Rows[0]["tp_ColumnSet"];
                    // The schema comes from the cached node whose Id equals this item's
                    // TemplateId, ignoring case; BuildHierarchy sets TemplateId to the list id.
                    // Reading AllItems here loads the tree if it is empty. When no list node or no
                    // list Fields are found, every column keeps its raw element name.
                    var listTemplate = AllItems.FirstOrDefault(itm => string.Equals(itm.Id, baseModel.TemplateId, StringComparison.OrdinalIgnoreCase));
                    if (columnPayload != null)
                    {
                        foreach (var kv in XElement.Parse($"<Root>{columnPayload}</Root>")
                            .Elements().ToDictionary(el => el.Name.LocalName, el => el.Value))
                        {
                            FieldModel schemaField = null;
                            if (listTemplate != null && listTemplate.Fields != null)
                            {
                                schemaField = listTemplate.Fields.FirstOrDefault(f => string.Equals(f.FieldMapping, kv.Key, StringComparison.OrdinalIgnoreCase));
                            }
                            baseModel.Fields.Add(new FieldModel
                            {
                                Name = schemaField?.Name ?? kv.Key,
                                Value = kv.Value,
                                FieldName = schemaField?.Name ?? kv.Key,
                                Language = "En",
                                FieldMapping = schemaField?.FieldMapping,
                            });
                        }
                    }
                    baseModel.Fields.Insert(0, new FieldModel { Name = "Id", FieldName = "Id", Value = baseModel.Id, Language = "En" });
                }
            });
        }

        /// <summary>
        /// Walks the subtree depth-first. TotalItems counts the node and everything below it,
        /// TotalDescendants counts everything below it, and MaxDepth is 0 for a leaf and otherwise
        /// one more than the deepest child. Example: a list node Docs with two leaf items gives
        /// DirectChildren 2, TotalItems 3, TotalDescendants 2, MaxDepth 1, and content type counts
        /// of List 1 and Docs 2, because items take the list name as TemplateName.
        /// </summary>
        private StatsObject CalculateNodeStats(BaseModel node)
        {
            // Count this node and its direct children
            var stats = new StatsObject
            {
                DirectChildren = node.Children?.Count ?? 0,
                TotalItems = 1,
                TotalDescendants = 0,
                MaxDepth = 0
            };

            // Process all children recursively
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    var childStats = CalculateNodeStats(child);

                    // Add to totals
                    stats.TotalItems += childStats.TotalItems;
                    stats.TotalDescendants += childStats.TotalItems; // All child items are descendants

                    // Update max depth
                    stats.MaxDepth = Math.Max(stats.MaxDepth, childStats.MaxDepth + 1);

                    // Merge content type counts
                    foreach (var kvp in childStats.ContentTypeCounts)
                    {
                        if (!stats.ContentTypeCounts.ContainsKey(kvp.Key))
                            stats.ContentTypeCounts[kvp.Key] = 0;
                        stats.ContentTypeCounts[kvp.Key] += kvp.Value;
                    }

                    // Merge file type counts
                    foreach (var kvp in childStats.FileTypeCounts)
                    {
                        if (!stats.FileTypeCounts.ContainsKey(kvp.Key))
                            stats.FileTypeCounts[kvp.Key] = 0;
                        stats.FileTypeCounts[kvp.Key] += kvp.Value;
                    }
                }
            }

            // Count content type for this node
            if (!string.IsNullOrEmpty(node.TemplateName))
            {
                if (!stats.ContentTypeCounts.ContainsKey(node.TemplateName))
                    stats.ContentTypeCounts[node.TemplateName] = 0;
                stats.ContentTypeCounts[node.TemplateName]++;
            }

            // Count file type for this node if it's a document/file
            if (node.TemplateName == "Document" || node.TemplateName == "File")
            {
                // File types are counted only for nodes whose TemplateName is exactly Document or
                // File, keyed by the lowercased extension of the name, such as .pdf; a name
                // without an extension is not counted.
                var fileExtension = Path.GetExtension(node.Name)?.ToLower();
                if (!string.IsNullOrEmpty(fileExtension))
                {
                    if (!stats.FileTypeCounts.ContainsKey(fileExtension))
                        stats.FileTypeCounts[fileExtension] = 0;
                    stats.FileTypeCounts[fileExtension]++;
                }
            }

            // Cache this node's stats
            lock (_statsLock)
            {
                // Every node visited is cached under its Id as stored, replacing any earlier
                // entry. The lock is reentrant, so taking it while the caller already holds it
                // does not block.
                _nodeStats[node.Id] = stats;
            }

            return stats;
        }

        private void InitializeStatistics()
        {
            lock (_statsLock)
            {
                try
                {

                    // Skip if already initialized
                    if (_nodeStats.Count > 0)
                        return;

                    // Runs only when the cache is empty, and returns at once. The task waits on
                    // _statsLock, so it runs only after the caller releases it, and any exception
                    // inside it is discarded.
                    Task.Run(() =>
                    {
                        try { CalculateAllStatistics(); }
                        catch (Exception) { }
                    });
                }
                catch (Exception)
                {
                }
            }
        }
        private void CalculateAllStatistics()
        {
            lock (_statsLock)
            {
                // Roots are nodes with a null ParentId, which BuildHierarchy sets only on site
                // nodes. Roots already in the cache are skipped, and computing a root also caches
                // every node below it.
                var rootNodes = AllItems.Where(i => i.ParentId == null).ToList();
                if (rootNodes.Count > 0)
                    foreach (var rootNode in rootNodes)
                    {
                        if (!_nodeStats.ContainsKey(rootNode.Id))
                            CalculateNodeStats(rootNode);
                    }
            }
        }

        public StatsObject GetNodeStatistics(string nodeId)
        {
            // A blank id falls back to rootId in lowercase.
            if (string.IsNullOrWhiteSpace(nodeId))
                nodeId = rootId.ToString().ToLower();

            lock (_statsLock)
            {
                // The lookup uses the id exactly as given, while nodes are cached under their
                // stored Id. Once the cache holds anything, a miss returns an empty StatsObject
                // instead of computing, so ids outside the computed subtrees get empty statistics
                // until ReInit clears the cache.
                if (_nodeStats.TryGetValue(nodeId, out var stats))
                {
                    return stats;
                }
                else if (_nodeStats.Count > 0)
                {
                    return new StatsObject();
                }

                // If not cached, calculate for that specific node
                InitializeStatistics();

                // With an empty cache, the background pass is started and the requested node is
                // then computed here while the lock is held. This also caches the node's subtree,
                // and the background pass runs afterwards for the roots. An id with no matching
                // node, compared case-insensitively, gives an empty StatsObject.
                var node = AllItems.FirstOrDefault(i => i.Id.ToLower() == nodeId.ToLower());
                if (node != null)
                {
                    return CalculateNodeStats(node);
                }
                return new StatsObject();
            }
        }
        public override StatsObject GetStatistics(string nodeId)
        {
            return GetNodeStatistics(nodeId);
        }

        public Dictionary<string, StatsObject> GetAllStatistics()
        {
            lock (_statsLock)
            {
                // Initialize if not done yet
                if (_nodeStats.Count == 0)
                {
                    // On the first call the background pass is started, but it waits for the lock
                    // held here, so the copy returned is empty. Later calls return a snapshot of
                    // whatever has been computed by then.
                    InitializeStatistics();
                }
                return new Dictionary<string, StatsObject>(_nodeStats);
            }
        }
    }

}
