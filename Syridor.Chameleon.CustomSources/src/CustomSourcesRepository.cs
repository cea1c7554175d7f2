/*
 * Presents a folder of JSON files on disk as a browsable content tree. Physical subfolders and
 * .json files become folder nodes, and each file's JSON is expanded into object and array folders
 * and leaf items that carry field values. A manifest.json at the top of the folder can mark arrays
 * whose elements appear as list items, each with an optional id field, display-name fields and
 * template name; object elements then take their id value as a public node id, with alias maps
 * back to their pointer-based ids. The node list, field map and alias maps are built lazily under
 * one lock and dropped whenever the folder name or the manifest changes. The remaining members
 * look up nodes and fields, summarize templates and importable fields, edit manifest rows, and
 * create or delete entries inside the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Utils;

namespace Syridor.Chameleon.CustomSources
{
    /// <summary>
    /// Custom folder tree backed by JSON files.
    /// </summary>
    public class CustomSourcesRepository : BaseRepository
    {
        /// <summary>
        /// Name of the manifest at the top of the source folder. VisitPhysicalDirectory skips it
        /// only at that top level, and TrySanitizeNewEntryName refuses it as the name of a new
        /// entry.
        /// </summary>
        private const string ManifestFileName = "manifest.json";
        /// <summary>Source JSON keeps ISO-looking date strings as the strings they are.</summary>
        private static readonly JsonSerializerSettings SourceJsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        /// <summary>Manifest key: relative JSON Pointers to JSON arrays appearing as list items.</summary>
        private const string ManifestArrayAsItemsProperty = "arraysTreatedAsItemLists";
        /// <summary>
        /// One parsed row of the manifest's item-list array. TryLoadManifest fills these rows, and
        /// FindManifestArrayEntry matches them by file and pointer while the tree is built and
        /// while manifest details are read.
        /// </summary>
        private sealed class ManifestArrayAsItemsEntry
        {
            /// <summary>
            /// Relative file path after CustomSourceNodeIds.NormalizeRel; lookups compare it
            /// ignoring case.
            /// </summary>
            public string FileRelative;
            /// <summary>
            /// Starts with '/' after NormalizeJsonPointer. Lookups compare it ordinally, so a
            /// pointer that differs only in letter case does not match.
            /// </summary>
            public string Pointer;
            /// <summary>
            /// Property whose value becomes an element's public node id. It is read from the
            /// manifest key "idField" or, failing that, "id". An empty value keeps the
            /// pointer-based ids.
            /// </summary>
            public string IdField;
            /// <summary>
            /// Template given to element items. It also feeds _sourceFilesByItemTemplate, and it is
            /// empty when the row names no template.
            /// </summary>
            public string ItemTemplateName;
            /// <summary>
            /// Property names that are joined to form an element's display name; an empty list
            /// means elements keep their "[i]" names.
            /// </summary>
            public List<string> DisplayNameFields = new List<string>();
        }

        /// <summary>
        /// Holds the rows of the current manifest and is rebuilt by every TryLoadManifest. The
        /// field is readonly, so the list is cleared in place and never replaced.
        /// </summary>
        private readonly List<ManifestArrayAsItemsEntry> _arrayAsItemsEntries = new List<ManifestArrayAsItemsEntry>();

        /// <summary>
        /// Flat list of every tree node in build order. Null means the tree is not built yet, and
        /// the readers that hold _lock build it on demand.
        /// </summary>
        private List<BaseModel> _allItems;
        /// <summary>
        /// Field lists keyed by ResolveFieldsStorageKey. For an item whose public id differs from
        /// its pointer id, the key is the pointer id, so items that share a public id keep separate
        /// lists.
        /// </summary>
        private Dictionary<string, List<FieldModel>> _fieldsByNodeId;
        /// <summary>Manifest-defined public id → one or more physical tree node ids (usually exactly one).</summary>
        private Dictionary<string, List<string>> _technicalNodeIdsByPublicId;
        /// <summary>
        /// Reverse of the alias map. A technical id registered again simply takes the newer public
        /// id.
        /// </summary>
        private Dictionary<string, string> _publicIdByTechnicalNodeId;
        /// <summary>From manifest, item template name → source file paths (forward slashes).</summary>
        private Dictionary<string, HashSet<string>> _sourceFilesByItemTemplate;
        /// <summary>
        /// Guards the caches and the manifest state. Monitor locks are re-entrant, so
        /// GetInlineFields can call TryGetNode while it already holds this lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Trimmed folder name that selects the source folder; an empty value means no source and
        /// leaves SourceDirectoryFullPath null.
        /// </summary>
        private string _connectionString = "";

        /// <summary>
        /// Case-insensitive map from field-type labels to ShortText, LongText, Number, DateTime,
        /// YesNo or RelatedImage. The initializer uses indexer assignment, so labels that differ
        /// only in case, such as the two "Rich text" spellings, fold into one entry instead of
        /// throwing a duplicate-key error.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> CustomFieldTypeAliases =
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Short text"] = "ShortText",
                ["Long text"] = "LongText",
                ["Rich text"] = "LongText",
                ["Rich Text"] = "LongText",
                ["Rich Content"] = "LongText",
                ["Textarea"] = "LongText",
                ["Textarea (max)"] = "LongText",
                ["Html"] = "LongText",
                ["Number"] = "Number",
                ["Numeric"] = "Number",
                ["Integer"] = "Number",
                ["Decimal"] = "Number",
                ["Datetime"] = "DateTime",
                ["DateTime"] = "DateTime",
                ["Date"] = "DateTime",
                ["Date and time"] = "DateTime",
                ["Date Picker"] = "DateTime",
                ["Date Picker with time"] = "DateTime",
                ["Yes / No"] = "YesNo",
                ["Yes/No"] = "YesNo",
                ["True / False"] = "YesNo",
                ["Toggle"] = "YesNo",
                ["Checkbox"] = "YesNo",
                ["Email"] = "ShortText",
                ["Url"] = "ShortText",
                ["Label"] = "ShortText",
                ["Choices"] = "ShortText",
                ["Classification"] = "ShortText",
                ["GUID (Globally unique identifier)"] = "ShortText",
                ["Related data"] = "RelatedImage",
                ["Related media (images, videos, files)"] = "RelatedImage",
                ["Related media"] = "RelatedImage",
                ["Related image"] = "RelatedImage",
                ["Image"] = "RelatedImage",
                ["Single image"] = "RelatedImage"
            });

        /// <summary>
        /// Hands the label table above to the base repository in place of its own aliases.
        /// </summary>
        protected override IReadOnlyDictionary<string, string> FieldTypeAliases => CustomFieldTypeAliases;

        /// <summary>Root node id for the custom source tree (there is no separate import-folder node).</summary>
        public static string RootNodeId => CustomSourceNodeIds.RootId;

        /// <summary>
        /// Setting a new folder name drops every cache; reading the property never returns null.
        /// </summary>
        public override string ConnectionString
        {
            get { return _connectionString ?? ""; }
            set
            {
                // Null and surrounding spaces are removed first, so " Blog " and "Blog" count as
                // the same name.
                var newCs = (value ?? "").Trim();
                // The comparison is ordinal, so only a real change resets state. Changing "blog"
                // to "Blog" still triggers ReInit.
                if (string.Equals(newCs, _connectionString, StringComparison.Ordinal))
                    return;
                _connectionString = newCs;
                // ReInit only clears state. Folder creation and manifest loading wait until the
                // next read that calls EnsureFolderAndManifestIfNameValid.
                ReInit();
            }
        }

        public override List<BaseModel> AllItems
        {
            get
            {
                // Every read re-runs the folder and manifest check before it returns the cached
                // list. Manifest rows therefore follow the disk, while a tree that is already
                // built stays until it is invalidated.
                lock (_lock)
                {
                    EnsureFolderAndManifestIfNameValid();
                    if (_allItems == null)
                        BuildTreeLocked();
                    return _allItems;
                }
            }
            // The setter assigns without taking _lock and without touching the field or alias
            // maps.
            set { _allItems = value; }
        }

        /// <summary>Physical directory on disk.</summary>
        public string SourceDirectoryFullPath
        {
            get
            {
                // Yields null for a blank name or one that CustomSourcesLayout rejects, and
                // callers treat null as "source folder is not available".
                if (string.IsNullOrWhiteSpace(_connectionString))
                    return null;
                if (!CustomSourcesLayout.TrySanitizeFolderName(_connectionString, out var safe, out _))
                    return null;
                return CustomSourcesLayout.GetSubfolderFullPath(safe);
            }
        }

        /// <summary>Raw manifest.json content when present.</summary>
        public string ManifestJson { get; private set; }

        public override void Init()
        {
            // Creates the folder and loads the manifest, but leaves the tree to be built lazily.
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
            }
        }

        public void ReInit()
        {
            // Clears everything that depends on the folder, including the manifest text and rows.
            // InvalidateTreeCache, by contrast, keeps both of those.
            lock (_lock)
            {
                _allItems = null;
                _fieldsByNodeId = null;
                _technicalNodeIdsByPublicId = null;
                _publicIdByTechnicalNodeId = null;
                _sourceFilesByItemTemplate = null;
                ManifestJson = null;
                // Cleared in place because the field is readonly.
                _arrayAsItemsEntries.Clear();
            }
        }

        /// <summary>
        /// Clears the in-memory tree (e.g. after manifest <c>arraysTreatedAsItemLists</c> changes).
        /// </summary>
        public void InvalidateTreeCache()
        {
            // Keeps ManifestJson and the manifest rows. The next read reloads the manifest anyway
            // and then rebuilds the tree from it.
            lock (_lock)
            {
                _allItems = null;
                _fieldsByNodeId = null;
                _technicalNodeIdsByPublicId = null;
                _publicIdByTechnicalNodeId = null;
                _sourceFilesByItemTemplate = null;
            }
        }

        /// <summary>
        /// Callers hold _lock. The method does nothing for a blank or rejected folder name;
        /// otherwise it ensures the subfolder with its manifest exists and reloads the manifest
        /// into memory.
        /// </summary>
        private void EnsureFolderAndManifestIfNameValid()
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
                return;
            if (!CustomSourcesLayout.TrySanitizeFolderName(_connectionString, out var safe, out _))
                return;

            CustomSourcesLayout.EnsureSubfolderWithManifest(safe);
            TryLoadManifest(safe);
        }

        /// <summary>
        /// Resets the manifest text, the rows and the template-to-files map first. A missing, blank
        /// or unreadable manifest therefore leaves no rows at all.
        /// </summary>
        private void TryLoadManifest(string safeFolderName)
        {
            ManifestJson = null;
            _arrayAsItemsEntries.Clear();
            // Replaced here, and not only in BuildTreeLocked, so TryInferSourceFileFromTemplate
            // sees the map even before a tree exists.
            _sourceFilesByItemTemplate = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var dir = CustomSourcesLayout.GetSubfolderFullPath(safeFolderName);
                var path = Path.Combine(dir, ManifestFileName);
                if (File.Exists(path))
                {
                    ManifestJson = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(ManifestJson))
                    {
                        var root = JObject.Parse(ManifestJson);
                        // Only a JSON array under this key is read; any other value type is
                        // ignored without error.
                        if (root[ManifestArrayAsItemsProperty] is JArray arr)
                        {
                            foreach (var token in arr)
                            {
                                // Rows that are not objects, or that lack a file or a pointer, are
                                // skipped one by one.
                                if (!(token is JObject o))
                                    continue;
                                // An exception anywhere in this parse lands in the catch below,
                                // which drops every row, not just the bad one.
                                var file = o["file"]?.Value<string>();
                                var pointer = o["pointer"]?.Value<string>();
                                if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(pointer))
                                    continue;
                                // The file path and pointer are normalized here so lookups compare
                                // like with like. The template name is read from "templateName" or
                                // "itemTemplateName".
                                var entry = new ManifestArrayAsItemsEntry
                                {
                                    FileRelative = CustomSourceNodeIds.NormalizeRel(file),
                                    Pointer = NormalizeJsonPointer(pointer),
                                    IdField = (o["idField"] ?? o["id"])?.Value<string>()?.Trim() ?? "",
                                    ItemTemplateName = SanitizeItemTemplateName((o["templateName"] ?? o["itemTemplateName"])?.Value<string>()),
                                    DisplayNameFields = ParseDisplayNameFields(o["displayNameFields"])
                                };
                                _arrayAsItemsEntries.Add(entry);
                                // Only rows with a template name feed the map. Two rows naming
                                // "Product" for a.json and b.json give Product → {a.json, b.json},
                                // and then no single file can be inferred from that template.
                                if (!string.IsNullOrWhiteSpace(entry.ItemTemplateName))
                                {
                                    if (!_sourceFilesByItemTemplate.TryGetValue(entry.ItemTemplateName, out var set))
                                    {
                                        set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        _sourceFilesByItemTemplate[entry.ItemTemplateName] = set;
                                    }

                                    set.Add(entry.FileRelative);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Parse or read failure: the manifest counts as absent and its rows are discarded.
                ManifestJson = null;
                _arrayAsItemsEntries.Clear();
                _sourceFilesByItemTemplate = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A value that is not an array yields an empty list. Non-string elements and blank strings
        /// are skipped, and the rest are trimmed.
        /// </summary>
        private static List<string> ParseDisplayNameFields(JToken token)
        {
            var list = new List<string>();
            if (!(token is JArray arr))
                return list;
            foreach (var t in arr)
            {
                if (t.Type != JTokenType.String)
                    continue;
                var s = t.Value<string>();
                if (!string.IsNullOrWhiteSpace(s))
                    list.Add(s.Trim());
            }
            return list;
        }

        /// <summary>
        /// Returns "" for blank input. Otherwise it trims, cuts to 200 characters, and only then
        /// removes NUL characters, so the result can be shorter than 200.
        /// </summary>
        private static string SanitizeItemTemplateName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            var s = raw.Trim();
            if (s.Length > 200)
                s = s.Substring(0, 200);
            if (s.IndexOf('\0') >= 0)
                s = s.Replace("\0", "");
            return s;
        }

        /// <summary>
        /// Builds folder + JSON-file tree by expanding JSON files under the source root.
        /// </summary>
        private void BuildTreeLocked()
        {
            // Caller holds _lock. All four maps are replaced before the early return, so a missing
            // folder leaves an empty, non-null list that later reads do not rebuild until the
            // cache is invalidated.
            _allItems = new List<BaseModel>();
            _fieldsByNodeId = new Dictionary<string, List<FieldModel>>(StringComparer.OrdinalIgnoreCase);
            _technicalNodeIdsByPublicId = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _publicIdByTechnicalNodeId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var sourceDir = SourceDirectoryFullPath;
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
                return;

            // The manifest title names the root node; without one, the folder name is used.
            var rootTitle = TryGetManifestDisplayTitle() ?? _connectionString;
            // The root has an empty ParentId, so it is never counted as anyone's child and is
            // never included in import scopes.
            _allItems.Add(new BaseModel
            {
                Id = RootNodeId,
                Name = rootTitle,
                ParentId = "",
                Type = "Folder",
                TemplateName = "Folder",
                FullUrl = "/",
                HasChildren = false
            });

            // The physical walk comes first, so every file node exists before any JSON inside it
            // is expanded.
            VisitPhysicalDirectory(sourceDir, "", RootNodeId);

            // Picks the file nodes by their "f|" id prefix. ToList takes a snapshot because
            // expansion appends to _allItems, and changing a List while enumerating it would
            // throw.
            var jsonFileNodes = _allItems.Where(n => n.Id != null && n.Id.StartsWith("f|", StringComparison.Ordinal)).ToList();
            foreach (var fileModel in jsonFileNodes)
            {
                if (!CustomSourceNodeIds.TryParsePhysicalFile(fileModel.Id, out var rel))
                    continue;
                var physical = Path.Combine(sourceDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Skips a file that was removed between the walk and this read.
                if (!File.Exists(physical) || !physical.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var text = File.ReadAllText(physical);
                    // A blank file counts as an empty object and gains no children. Dates stay
                    // strings because of SourceJsonSettings.
                    JToken root = string.IsNullOrWhiteSpace(text) ? new JObject() : JsonConvert.DeserializeObject<JToken>(text, SourceJsonSettings);
                    // Stem of the file name: "data/products.json" gives "products", which names
                    // root arrays and scalar roots.
                    var fileStem = Path.GetFileNameWithoutExtension(Path.GetFileName(rel));
                    ExpandJsonRoot(rel, root, fileModel.Id, fileStem);
                }
                catch
                {
                    // A read or parse error adds one "(parse error)" item under the file node.
                    // Nodes that expansion added before the exception stay in the list.
                    var errId = CustomSourceNodeIds.JsonNode(rel, "/__parseError");
                    AddDocument(errId, "(parse error)", fileModel.Id,
                        new List<FieldModel> { new FieldModel { FieldName = "error", Name = "error", Value = "Invalid JSON", Language = "EN" } });
                }
            }

            // HasChildren is set last because every node is added with false. Parent ids are
            // grouped ignoring case, to match the case-insensitive lookups elsewhere.
            var childCount = _allItems
                .Where(n => !string.IsNullOrEmpty(n.ParentId))
                .GroupBy(n => n.ParentId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (var n in _allItems)
            {
                n.HasChildren = childCount.TryGetValue(n.Id ?? "", out var c) && c > 0;
            }
        }

        /// <summary>
        /// Walks depth first, adding subfolders before files at each level, each sorted by path
        /// ignoring case. A directory that cannot be listed is skipped silently along with
        /// everything below it.
        /// </summary>
        private void VisitPhysicalDirectory(string absoluteDir, string relativeDir, string parentId)
        {
            IEnumerable<string> subDirs;
            IEnumerable<string> files;
            try
            {
                subDirs = Directory.GetDirectories(absoluteDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
                files = Directory.GetFiles(absoluteDir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return;
            }

            foreach (var dir in subDirs)
            {
                var name = Path.GetFileName(dir);
                // Skips an entry whose name cannot be taken from its path.
                if (string.IsNullOrEmpty(name))
                    continue;
                // Relative paths use forward slashes, so a nested folder yields "a" and then
                // "a/b".
                var rel = string.IsNullOrEmpty(relativeDir) ? name : relativeDir + "/" + name;
                var nodeId = CustomSourceNodeIds.PhysicalDir(rel);
                _allItems.Add(new BaseModel
                {
                    Id = nodeId,
                    Name = name,
                    ParentId = parentId,
                    Type = "Folder",
                    TemplateName = "Folder",
                    FullUrl = "/" + CustomSourceNodeIds.NormalizeRel(rel),
                    HasChildren = false
                });
                // The recursion passes this folder's node id so children attach to it.
                VisitPhysicalDirectory(dir, rel, nodeId);
            }

            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                // Only .json files become nodes; all other files stay out of the tree.
                if (string.IsNullOrEmpty(name) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only the manifest at the top level is hidden; a manifest.json inside a subfolder
                // appears as an ordinary file.
                if (string.IsNullOrEmpty(relativeDir) && name.Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var rel = string.IsNullOrEmpty(relativeDir) ? name : relativeDir + "/" + name;
                var nodeId = CustomSourceNodeIds.PhysicalFile(rel);
                _allItems.Add(new BaseModel
                {
                    Id = nodeId,
                    Name = name,
                    ParentId = parentId,
                    Type = "JsonFile",
                    TemplateName = "JsonFile",
                    FullUrl = "/" + CustomSourceNodeIds.NormalizeRel(rel),
                    HasChildren = false
                });
            }
        }

        /// <summary>
        /// Properties of a root object hang directly under the file node, with no extra folder. A
        /// root array gets a folder named after the file stem at pointer "/". A scalar root becomes
        /// one item named after the stem.
        /// </summary>
        private void ExpandJsonRoot(string fileRel, JToken token, string fileNodeId, string fileStem)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    // Properties are ordered by name ignoring case. Names are escaped for the
                    // pointer, so a property "a/b" gets the pointer "/a~1b".
                    foreach (var prop in ((JObject)token).Properties().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        var seg = EscapeJsonPointerSegment(prop.Name);
                        var pointer = "/" + seg;
                        ExpandJsonValue(fileRel, prop.Value, fileNodeId, prop.Name, pointer);
                    }
                    break;
                case JTokenType.Array:
                    var srcArr = (JArray)token;
                    // The folder for a root array uses pointer "/" in its id but "/" plus the stem
                    // as its FullUrl.
                    var fileArrayFolderId = CustomSourceNodeIds.JsonNode(fileRel, "/");
                    AddFolder(fileArrayFolderId, fileStem, fileNodeId, "/" + fileStem, "JsonArray");
                    // Root arrays are looked up in the manifest with pointer "/", which is also
                    // what NormalizeJsonPointer gives for a blank pointer.
                    if (IsArrayMarkedAsItemList(fileRel, "/"))
                    {
                        for (var i = 0; i < srcArr.Count; i++)
                        {
                            // Element pointers are built with invariant digits, so the first
                            // element is "/0".
                            var childPtr = "/" + i.ToString(CultureInfo.InvariantCulture);
                            AddArrayElementAsItemListRow(fileRel, srcArr[i], fileArrayFolderId, "[" + i + "]", childPtr, "/");
                        }
                    }
                    else
                    {
                        for (var i = 0; i < srcArr.Count; i++)
                        {
                            var childPtr = "/" + i.ToString(CultureInfo.InvariantCulture);
                            ExpandJsonValue(fileRel, srcArr[i], fileArrayFolderId, "[" + i + "]", childPtr);
                        }
                    }

                    break;
                default:
                    ExpandJsonValue(fileRel, token, fileNodeId, fileStem, "/");
                    break;
            }
        }

        /// <summary>
        /// Recursive worker: objects become folders whose properties are expanded in turn, arrays
        /// become folders or item lists, and scalars become items.
        /// </summary>
        private void ExpandJsonValue(string fileRel, JToken token, string parentId, string segmentName, string pointer)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    // The raw pointer builds node ids, while the normalized pointer is used only
                    // for manifest lookups.
                    var nodeId = CustomSourceNodeIds.JsonNode(fileRel, pointer);
                    AddFolder(nodeId, segmentName, parentId, pointer, "JsonObject");
                    foreach (var prop in ((JObject)token).Properties().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        var childPtr = pointer + "/" + EscapeJsonPointerSegment(prop.Name);
                        ExpandJsonValue(fileRel, prop.Value, nodeId, prop.Name, childPtr);
                    }
                    break;
                case JTokenType.Array:
                    var jarr = (JArray)token;
                    var normPtr = NormalizeJsonPointer(pointer);
                    // A marked array becomes an item list whose elements are handled as rows; an
                    // unmarked array falls through to the plain folder tree.
                    if (IsArrayMarkedAsItemList(fileRel, normPtr))
                    {
                        var arrayFolderId = CustomSourceNodeIds.JsonNode(fileRel, pointer);
                        AddFolder(arrayFolderId, segmentName, parentId, pointer, "JsonArray");
                        for (var i = 0; i < jarr.Count; i++)
                        {
                            var childPtr = pointer + "/" + i.ToString(CultureInfo.InvariantCulture);
                            // Elements are named "[0]", "[1]" and so on unless a manifest display
                            // name takes over.
                            var elemName = "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                            AddArrayElementAsItemListRow(fileRel, jarr[i], arrayFolderId, elemName, childPtr, normPtr);
                        }
                    }
                    else
                        AttachJsonArrayTree(fileRel, jarr, parentId, segmentName, pointer);
                    break;
                default:
                    // Strings, numbers, booleans and nulls each become one item with a single
                    // "value" field.
                    var docId = CustomSourceNodeIds.JsonNode(fileRel, pointer);
                    AddDocument(docId, segmentName, parentId, TokenToFields(token));
                    break;
            }
        }

        /// <summary>Standard folder tree for a JSON array (any element shapes).</summary>
        private void AttachJsonArrayTree(string fileRel, JArray arr, string parentId, string segmentName, string pointer)
        {
            // Every element is expanded as an ordinary value, so an array of objects becomes a
            // folder of object folders instead of items.
            var nodeId = CustomSourceNodeIds.JsonNode(fileRel, pointer);
            AddFolder(nodeId, segmentName, parentId, pointer, "JsonArray");
            for (var i = 0; i < arr.Count; i++)
            {
                var childPtr = pointer + "/" + i.ToString(CultureInfo.InvariantCulture);
                var elemName = "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                ExpandJsonValue(fileRel, arr[i], nodeId, elemName, childPtr);
            }
        }

        /// <param name="elementPointer">JSON pointer for this element (tree / edit); must match <see cref="CustomSourceNodeIds.JsonNode"/>.</param>
        /// <param name="arrayListPointer">Pointer to the enclosing array (for manifest lookup).</param>
        private void AddArrayElementAsItemListRow(string fileRel, JToken token, string arrayFolderId, string segmentName,
            string elementPointer, string arrayListPointer)
        {
            // Configuration comes from the enclosing array's pointer, not from the element's own
            // pointer.
            var arrCfg = FindManifestArrayEntry(fileRel, arrayListPointer);
            if (token.Type == JTokenType.Object)
            {
                // Object elements become items that carry their properties as fields.
                AddObjectAsItemUnderArrayFolder(fileRel, (JObject)token, arrayFolderId, segmentName, elementPointer, arrCfg);
                return;
            }

            if (token.Type == JTokenType.Array)
            {
                // An array nested directly in a marked array keeps the plain folder tree.
                AttachJsonArrayTree(fileRel, (JArray)token, arrayFolderId, segmentName, elementPointer);
                return;
            }

            var docId = CustomSourceNodeIds.JsonNode(fileRel, elementPointer);
            var tmpl = arrCfg?.ItemTemplateName;
            // A scalar element becomes a one-field item that still takes the row's template name.
            AddDocument(docId, segmentName, arrayFolderId, TokenToFields(token), itemTemplateName: tmpl);
        }

        /// <summary>Object as an <b>item</b> (leaf in the custom tree) — list row for manifest <c>arraysTreatedAsItemLists</c>.</summary>
        private void AddObjectAsItemUnderArrayFolder(string fileRel, JObject jo, string arrayFolderId, string segmentName,
            string pointer, ManifestArrayAsItemsEntry cfg)
        {
            // The pointer-based id always exists; the public id may replace it as the node id.
            var technicalNodeId = CustomSourceNodeIds.JsonNode(fileRel, pointer);
            var effectiveName = ResolveArrayItemDisplayName(jo, cfg, segmentName);
            // With idField "sku", the element {"sku":"A1"} at /products/0 gets id "A1". A blank or
            // missing sku keeps the pointer id.
            var publicNodeId = ResolveArrayItemPublicId(jo, cfg, technicalNodeId);

            var fields = new List<FieldModel>();
            // The hidden tree-node field is added only when the two ids differ, so callers can
            // reach the physical node behind a public id.
            if (!string.Equals(publicNodeId, technicalNodeId, StringComparison.OrdinalIgnoreCase))
            {
                fields.Add(new FieldModel
                {
                    FieldName = "__chameleonTreeNodeId",
                    Name = "__chameleonTreeNodeId",
                    Value = technicalNodeId,
                    Language = "EN"
                });
            }

            // The trimmed id value is also exposed as "__itemId".
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.IdField))
            {
                var idVal = GetPropertyScalarString(jo, cfg.IdField);
                if (!string.IsNullOrWhiteSpace(idVal))
                {
                    fields.Add(new FieldModel
                    {
                        FieldName = "__itemId",
                        Name = "__itemId",
                        Value = idVal.Trim(),
                        Language = "EN"
                    });
                }
            }

            // Properties are sorted ignoring case, and the id property is left out because it
            // already appears as "__itemId". Nested objects and arrays become compact JSON
            // strings.
            foreach (var prop in jo.Properties().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.IdField) &&
                    string.Equals(prop.Name, cfg.IdField, StringComparison.OrdinalIgnoreCase))
                    continue;
                fields.Add(JsonPropertyToFieldModel(prop.Name, prop.Value));
            }

            // The alias is registered even for items whose public id is shared with other items;
            // DisambiguateItemMatches later separates such items.
            RegisterNodeIdAlias(publicNodeId, technicalNodeId);
            // When the ids differ, FullUrl carries the pointer id, so fields are stored under it
            // and two items sharing public id "A1" in different files keep their own fields.
            var fullUrlOverride = string.Equals(publicNodeId, technicalNodeId, StringComparison.OrdinalIgnoreCase)
                ? null
                : technicalNodeId;
            AddDocument(publicNodeId, effectiveName, arrayFolderId, fields, fullUrlOverride, cfg?.ItemTemplateName);

            // Array-valued properties are also expanded as child nodes, hung under the public id.
            // Object-valued properties appear only as JSON-text fields.
            foreach (var prop in jo.Properties().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!(prop.Value is JArray nested))
                    continue;
                var childPtr = pointer + "/" + EscapeJsonPointerSegment(prop.Name);
                ExpandJsonValue(fileRel, nested, publicNodeId, prop.Name, childPtr);
            }
        }

        /// <summary>
        /// Composed names win when they are non-blank. Otherwise the element keeps its "[i]"
        /// segment name.
        /// </summary>
        private static string ResolveArrayItemDisplayName(JObject jo, ManifestArrayAsItemsEntry cfg, string fallbackSegmentName)
        {
            if (cfg?.DisplayNameFields != null && cfg.DisplayNameFields.Count > 0)
            {
                var composed = ComposeItemDisplayNameFromObject(jo, cfg.DisplayNameFields);
                if (!string.IsNullOrWhiteSpace(composed))
                    return composed;
            }

            return fallbackSegmentName;
        }

        /// <summary>
        /// Missing configuration, a missing id field, or a blank id value all fall back to the
        /// pointer id; otherwise the value is trimmed.
        /// </summary>
        private static string ResolveArrayItemPublicId(JObject jo, ManifestArrayAsItemsEntry cfg, string technicalId)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.IdField))
                return technicalId;
            var raw = GetPropertyScalarString(jo, cfg.IdField);
            if (string.IsNullOrWhiteSpace(raw))
                return technicalId;
            return raw.Trim();
        }

        /// <summary>
        /// Blank ids and ids that already equal each other are ignored. A technical id is added to
        /// a public id's list at most once, compared ignoring case.
        /// </summary>
        private void RegisterNodeIdAlias(string publicId, string technicalId)
        {
            if (string.IsNullOrWhiteSpace(publicId) || string.IsNullOrWhiteSpace(technicalId))
                return;
            if (string.Equals(publicId, technicalId, StringComparison.OrdinalIgnoreCase))
                return;
            if (!_technicalNodeIdsByPublicId.TryGetValue(publicId, out var list))
            {
                list = new List<string>();
                _technicalNodeIdsByPublicId[publicId] = list;
            }
            var dup = false;
            foreach (var t in list)
            {
                if (string.Equals(t, technicalId, StringComparison.OrdinalIgnoreCase))
                {
                    dup = true;
                    break;
                }
            }

            if (!dup)
                list.Add(technicalId);
            _publicIdByTechnicalNodeId[technicalId] = publicId;
        }

        /// <summary>All physical tree node ids that use this manifest public id.</summary>
        public IReadOnlyList<string> GetTechnicalNodeIdsForPublicId(string publicId)
        {
            if (string.IsNullOrWhiteSpace(publicId))
                return Array.Empty<string>();
            // Builds the tree when needed so the alias map exists. It returns a copy, so callers
            // cannot change the cached list.
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (_allItems == null)
                    BuildTreeLocked();
                if (_technicalNodeIdsByPublicId != null &&
                    _technicalNodeIdsByPublicId.TryGetValue(publicId.Trim(), out var ids) &&
                    ids != null && ids.Count > 0)
                    return ids.ToList();
            }

            return Array.Empty<string>();
        }

        /// <summary>Resolves manifest public IDs to the physical tree node (<c>__chameleonTreeNodeId</c> fields).</summary>
        public string ResolveTechnicalNodeId(string nodeId, string preferredTechnicalNodeId = null)
        {
            // An explicit technical id wins outright, after trimming.
            if (!string.IsNullOrWhiteSpace(preferredTechnicalNodeId))
                return preferredTechnicalNodeId.Trim();
            if (string.IsNullOrEmpty(nodeId))
                return nodeId;
            // An id that already parses as a JSON tree node needs no resolution.
            if (CustomSourceNodeIds.TryParseJsonNode(nodeId, out _, out _))
                return nodeId;
            lock (_lock)
            {
                // This does not build the tree. Before the first build the map is null and the id
                // comes back unchanged; afterwards the first registered technical id is returned.
                if (_technicalNodeIdsByPublicId != null && _technicalNodeIdsByPublicId.TryGetValue(nodeId, out var ids) &&
                    ids != null && ids.Count > 0)
                    return ids[0];
            }

            return nodeId;
        }

        /// <summary>Same resolution as <see cref="GetInlineFields"/> / tree <c>fullUrl</c> for a model.</summary>
        public static string GetImportVariantKey(BaseModel model) => ResolveFieldsStorageKey(model);

        /// <summary>
        /// FullUrl wins when it parses as a JSON node id or differs from Id. An item with public id
        /// "A1" whose FullUrl is its pointer id resolves to that pointer id, while a plain item
        /// whose FullUrl equals its Id resolves to Id.
        /// </summary>
        private static string ResolveFieldsStorageKey(BaseModel model)
        {
            if (model == null)
                return "";
            var id = model.Id ?? "";
            var fullUrl = (model.FullUrl ?? "").Trim();
            if (!string.IsNullOrEmpty(fullUrl))
            {
                if (CustomSourceNodeIds.TryParseJsonNode(fullUrl, out _, out _))
                    return fullUrl;
                if (!string.Equals(fullUrl, id, StringComparison.OrdinalIgnoreCase))
                    return fullUrl;
            }

            return id;
        }

        /// <summary>
        /// Build-time key. AddDocument sets FullUrl to the override or to the id, so this key
        /// matches what the model overload later computes for the same node.
        /// </summary>
        private static string ResolveFieldsStorageKey(string id, string fullUrlOverride)
        {
            return string.IsNullOrWhiteSpace(fullUrlOverride) ? (id ?? "") : fullUrlOverride.Trim();
        }

        /// <summary>
        /// Each name is tried first as an exact match and then ignoring case. Blank values are
        /// dropped. Fields ["name","size"] on {"Name":"Shirt","size":"M"} give "Shirt · M", and
        /// null is returned if nothing is found.
        /// </summary>
        private static string ComposeItemDisplayNameFromObject(JObject jo, IList<string> fieldNames)
        {
            if (fieldNames == null || fieldNames.Count == 0)
                return null;
            var parts = new List<string>();
            foreach (var fn in fieldNames)
            {
                if (string.IsNullOrWhiteSpace(fn))
                    continue;
                var p = jo.Property(fn);
                if (p == null)
                {
                    foreach (var x in jo.Properties())
                    {
                        if (string.Equals(x.Name, fn, StringComparison.OrdinalIgnoreCase))
                        {
                            p = x;
                            break;
                        }
                    }
                }

                if (p != null)
                {
                    var s = GetTokenDisplayString(p.Value);
                    if (!string.IsNullOrWhiteSpace(s))
                        parts.Add(s);
                }
            }

            return parts.Count > 0 ? string.Join(" · ", parts) : null;
        }

        /// <summary>
        /// Uses the same two-step name lookup. Despite the name, an object or array value comes
        /// back as compact JSON text.
        /// </summary>
        private static string GetPropertyScalarString(JObject jo, string fieldName)
        {
            if (jo == null || string.IsNullOrWhiteSpace(fieldName))
                return null;
            var p = jo.Property(fieldName);
            if (p == null)
            {
                foreach (var x in jo.Properties())
                {
                    if (string.Equals(x.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        p = x;
                        break;
                    }
                }
            }

            return p != null ? GetTokenDisplayString(p.Value) : null;
        }

        /// <summary>
        /// A missing or null token gives "" and a string gives its raw text. Anything else gives
        /// compact JSON, so 12.5 gives "12.5" and true gives "true".
        /// </summary>
        private static string GetTokenDisplayString(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return "";
            if (t.Type == JTokenType.Object || t.Type == JTokenType.Array)
                return t.ToString(Formatting.None);
            if (t.Type == JTokenType.String)
                return t.Value<string>() ?? "";
            return t.ToString(Formatting.None);
        }

        /// <summary>
        /// Linear scan returning the first match; the file is compared ignoring case and the
        /// pointer ordinally, both after normalizing.
        /// </summary>
        private ManifestArrayAsItemsEntry FindManifestArrayEntry(string fileRel, string arrayPointer)
        {
            var normFile = CustomSourceNodeIds.NormalizeRel(fileRel);
            var normPtr = NormalizeJsonPointer(arrayPointer);
            foreach (var e in _arrayAsItemsEntries)
            {
                if (string.Equals(e.FileRelative, normFile, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Pointer, normPtr, StringComparison.Ordinal))
                    return e;
            }

            return null;
        }

        /// <summary>
        /// Objects and arrays are stored as compact JSON; scalars reuse the single "value" that
        /// TokenToFields produces.
        /// </summary>
        private static FieldModel JsonPropertyToFieldModel(string name, JToken value)
        {
            if (value is JObject jo)
                return new FieldModel { FieldName = name, Name = name, Value = jo.ToString(Formatting.None), Language = "EN" };
            if (value is JArray ja)
                return new FieldModel { FieldName = name, Name = name, Value = ja.ToString(Formatting.None), Language = "EN" };
            var scalar = TokenToFields(value);
            if (scalar.Count == 1)
                return new FieldModel { FieldName = name, Name = name, Value = scalar[0].Value ?? "", Language = "EN" };
            return new FieldModel { FieldName = name, Name = name, Value = value.ToString(Formatting.None), Language = "EN" };
        }

        /// <summary>
        /// Produces exactly one field named "value" for any token. Null gives "" and strings keep
        /// their raw text.
        /// </summary>
        private static List<FieldModel> TokenToFields(JToken token)
        {
            var list = new List<FieldModel>();
            switch (token.Type)
            {
                case JTokenType.Null:
                    list.Add(new FieldModel { FieldName = "value", Name = "value", Value = "", Language = "EN" });
                    break;
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.Boolean:
                    list.Add(new FieldModel { FieldName = "value", Name = "value", Value = token.ToString(Formatting.None), Language = "EN" });
                    break;
                case JTokenType.String:
                    list.Add(new FieldModel { FieldName = "value", Name = "value", Value = token.Value<string>() ?? "", Language = "EN" });
                    break;
                // Source files are read without date parsing, so only tokens built in code are
                // Dates; ToString() formats them with the current culture.
                case JTokenType.Date:
                    list.Add(new FieldModel { FieldName = "value", Name = "value", Value = token.ToString(), Language = "EN" });
                    break;
                default:
                    list.Add(new FieldModel { FieldName = "value", Name = "value", Value = token.ToString(Formatting.None), Language = "EN" });
                    break;
            }

            return list;
        }

        /// <summary>
        /// Folder nodes use the pointer or path as FullUrl, and their HasChildren is fixed at the
        /// end of BuildTreeLocked.
        /// </summary>
        private void AddFolder(string id, string name, string parentId, string pointerForUrl, string templateName)
        {
            _allItems.Add(new BaseModel
            {
                Id = id,
                Name = name,
                ParentId = parentId,
                Type = "Folder",
                TemplateName = templateName,
                FullUrl = pointerForUrl,
                HasChildren = false
            });
        }

        private void AddDocument(string id, string name, string parentId, List<FieldModel> fields, string fullUrlOverride = null, string itemTemplateName = null)
        {
            // A template name that is blank after sanitizing falls back to "JsonItem".
            var templateName = string.IsNullOrWhiteSpace(itemTemplateName) ? "JsonItem" : SanitizeItemTemplateName(itemTemplateName);
            if (string.IsNullOrEmpty(templateName))
                templateName = "JsonItem";
            var fullUrl = fullUrlOverride ?? id;
            _allItems.Add(new BaseModel
            {
                Id = id,
                Name = name,
                ParentId = parentId,
                Type = "Item",
                TemplateName = templateName,
                FullUrl = fullUrl,
                HasChildren = false
            });
            // A later document with the same storage key replaces the earlier field list.
            _fieldsByNodeId[ResolveFieldsStorageKey(id, fullUrlOverride)] = fields;
        }

        private static string EscapeJsonPointerSegment(string key)
        {
            // "~" must be escaped before "/", so "a~/b" becomes "a~0~1b". The reverse order would
            // turn the "~" added for "/" into "~0".
            return key.Replace("~", "~0").Replace("/", "~1");
        }

        /// <summary>Node id, technical JSON node id from tree <c>fullUrl</c>, or manifest public id alias.</summary>
        public BaseModel TryGetNode(string id)
        {
            // Looks up a node with no technical id, template or file hint.
            return TryGetNode(id, null, null, null);
        }

        /// <summary>Resolve a node with optional tree disambiguation (duplicate manifest ids, same template, etc).</summary>
        public BaseModel TryGetNode(string id, string technicalNodeId, string templateName = null, string sourceFile = null)
        {
            // Resolution order: an explicit technical id, then a JSON node id, then a
            // technical-to-public alias, then matches by Id with disambiguation.
            if (string.IsNullOrEmpty(id))
                return null;
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (_allItems == null)
                    BuildTreeLocked();

                var tech = (technicalNodeId ?? "").Trim();
                if (!string.IsNullOrEmpty(tech))
                {
                    // The technical id may equal a node's FullUrl as well as its Id, which is how
                    // items renamed to a public id are still found.
                    var byTech = _allItems.FirstOrDefault(n =>
                        string.Equals(n.FullUrl, tech, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(n.Id, tech, StringComparison.OrdinalIgnoreCase));
                    if (byTech != null)
                        return byTech;
                }

                // A JSON node id is matched against Id or FullUrl and never falls through to alias
                // handling; null means no such node.
                if (CustomSourceNodeIds.TryParseJsonNode(id, out _, out _))
                {
                    return _allItems.FirstOrDefault(n =>
                    {
                        if (string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase))
                            return true;
                        if (string.Equals(n.FullUrl, id, StringComparison.OrdinalIgnoreCase))
                            return true;
                        return false;
                    });
                }

                if (_publicIdByTechnicalNodeId != null &&
                    _publicIdByTechnicalNodeId.TryGetValue(id, out var mapped))
                {
                    // A physical tree id maps to its manifest public id.
                    id = mapped;
                }

                // Several items can share a manifest public id, across files or within one array.
                var matches = _allItems.Where(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1)
                    return matches[0];
                if (matches.Count > 1)
                    return DisambiguateItemMatches(matches, templateName, sourceFile);
                return null;
            }
        }

        /// <summary>
        /// Each filter is kept only when it leaves at least one match, so a template or file hint
        /// that matches nothing is ignored instead of emptying the result.
        /// </summary>
        private BaseModel DisambiguateItemMatches(List<BaseModel> matches, string templateName, string sourceFile)
        {
            if (matches == null || matches.Count == 0)
                return null;
            if (matches.Count == 1)
                return matches[0];

            var filtered = matches;
            var tmpl = (templateName ?? "").Trim();
            if (!string.IsNullOrEmpty(tmpl))
            {
                var hit = filtered.Where(n => string.Equals(n.TemplateName, tmpl, StringComparison.OrdinalIgnoreCase)).ToList();
                if (hit.Count > 0)
                    filtered = hit;
            }

            var file = (sourceFile ?? "").Trim();
            // Without a file hint, a template mapped to exactly one manifest file supplies the
            // file.
            if (string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(tmpl))
                file = TryInferSourceFileFromTemplate(tmpl) ?? "";

            if (!string.IsNullOrEmpty(file))
            {
                var hit = filtered.Where(n => NodeBelongsToSourceFile(n, file)).ToList();
                if (hit.Count > 0)
                    filtered = hit;
            }

            if (filtered.Count == 1)
                return filtered[0];

            if (filtered.Count > 1)
            {
                // Same public id + template but different pointers — still ambiguous; prefer stable ordering
                var templateCount = filtered
                    .Select(n => n.TemplateName ?? "")
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                if (templateCount == 1)
                    return filtered[0];
            }

            // Last resort: the match whose source file path (or FullUrl or Id) sorts first
            // ignoring case, so repeated calls pick the same node.
            return filtered.OrderBy(n => TryGetJsonFileRelativeFromNode(n) ?? n.FullUrl ?? n.Id, StringComparer.OrdinalIgnoreCase).First();
        }

        private string TryInferSourceFileFromTemplate(string templateName)
        {
            // Returns null unless the template maps to exactly one file.
            if (string.IsNullOrWhiteSpace(templateName) || _sourceFilesByItemTemplate == null)
                return null;
            if (!_sourceFilesByItemTemplate.TryGetValue(templateName.Trim(), out var files) ||
                files == null || files.Count != 1)
                return null;
            return files.First();
        }

        private static bool NodeBelongsToSourceFile(BaseModel node, string sourceFile)
        {
            if (node == null || string.IsNullOrWhiteSpace(sourceFile))
                return false;
            var rel = TryGetJsonFileRelativeFromNode(node);
            if (rel == null)
                return false;
            return SourceFileMatches(rel, sourceFile.Trim());
        }

        /// <summary>
        /// Tries the storage key, then FullUrl, then Id, and returns the file part of the first one
        /// that parses as a JSON node id.
        /// </summary>
        private static string TryGetJsonFileRelativeFromNode(BaseModel node)
        {
            if (node == null)
                return null;
            foreach (var candidate in new[] { ResolveFieldsStorageKey(node), node.FullUrl, node.Id })
            {
                if (string.IsNullOrEmpty(candidate))
                    continue;
                if (CustomSourceNodeIds.TryParseJsonNode(candidate, out var fileRel, out _))
                    return fileRel;
            }

            return null;
        }

        /// <summary>
        /// "data/products" matches "data/products.json" once ".json" is added. Comparing bare file
        /// names also lets "products.json" match a file of that name in any folder.
        /// </summary>
        private static bool SourceFileMatches(string fileRelative, string sourceFile)
        {
            if (string.IsNullOrEmpty(fileRelative) || string.IsNullOrEmpty(sourceFile))
                return false;
            var normFile = CustomSourceNodeIds.NormalizeRel(fileRelative);
            var normSourceFile = sourceFile.Replace('\\', '/').Trim();
            if (!normSourceFile.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(normFile, normSourceFile + ".json", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(normFile, normSourceFile, StringComparison.OrdinalIgnoreCase))
                return true;
            return string.Equals(Path.GetFileName(normFile), Path.GetFileName(normSourceFile), StringComparison.OrdinalIgnoreCase);
        }

        public List<FieldModel> GetInlineFields(string nodeId, string technicalNodeId = null, string templateName = null, string sourceFile = null)
        {
            lock (_lock)
            {
                // TryGetNode takes the same lock again and builds the tree when needed.
                var node = TryGetNode(nodeId, technicalNodeId, templateName, sourceFile);
                if (node == null)
                    return new List<FieldModel>();
                var key = ResolveFieldsStorageKey(node);
                if (_fieldsByNodeId != null && _fieldsByNodeId.TryGetValue(key, out var fields))
                    return fields.ToList();
                return new List<FieldModel>();
            }
        }

        /// <summary>
        /// Does not take the lock or build the tree. Before the first build, or for a node with no
        /// stored fields, the metadata fields are used.
        /// </summary>
        public override void LoadItemFields(BaseModel baseModel)
        {
            if (baseModel == null)
                return;
            var key = ResolveFieldsStorageKey(baseModel);
            if (_fieldsByNodeId != null && !string.IsNullOrEmpty(key) &&
                _fieldsByNodeId.TryGetValue(key, out var fields))
            {
                // Copies every field so callers do not share cached objects, filling a missing
                // Name from FieldName and a missing Language with "EN".
                baseModel.Fields = fields.Select(f => new FieldModel
                {
                    FieldName = f.FieldName,
                    Name = f.Name ?? f.FieldName,
                    Value = f.Value,
                    Language = f.Language ?? "EN"
                }).ToList();
                baseModel.FieldsList = baseModel.Fields;
                return;
            }

            baseModel.Fields = BuildMetadataFields(baseModel);
            baseModel.FieldsList = baseModel.Fields;
        }

        /// <summary>
        /// Gives folder and file nodes their id, type and template, plus "__path" when FullUrl
        /// differs from Id. A physical file node also gets its whole text as "__rawJson", and a
        /// read failure just omits that field.
        /// </summary>
        private List<FieldModel> BuildMetadataFields(BaseModel model)
        {
            var fields = new List<FieldModel>();
            var id = model.Id ?? "";
            fields.Add(new FieldModel { FieldName = "__id", Name = "__id", Value = id, Language = "EN" });
            fields.Add(new FieldModel { FieldName = "__type", Name = "__type", Value = model.Type ?? "", Language = "EN" });
            fields.Add(new FieldModel { FieldName = "__template", Name = "__template", Value = model.TemplateName ?? "", Language = "EN" });
            if (!string.IsNullOrEmpty(model.FullUrl) && !string.Equals(model.FullUrl, id, StringComparison.OrdinalIgnoreCase))
                fields.Add(new FieldModel { FieldName = "__path", Name = "__path", Value = model.FullUrl, Language = "EN" });

            if (CustomSourceNodeIds.TryParsePhysicalFile(id, out var rel))
            {
                var dir = SourceDirectoryFullPath;
                if (!string.IsNullOrEmpty(dir))
                {
                    var full = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(full))
                    {
                        try
                        {
                            var text = File.ReadAllText(full);
                            fields.Add(new FieldModel { FieldName = "__rawJson", Name = "__rawJson", Value = text, Language = "EN" });
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }
                }
            }

            return fields;
        }

        public override List<BaseModel> GetTemplates()
        {
            // Templates, fields and statistics are not derived for this source, so these overrides
            // return empty results.
            return new List<BaseModel>();
        }

        public override List<BaseModel> GetItems()
        {
            return AllItems;
        }

        public override List<BaseModel> GetFields()
        {
            return new List<BaseModel>();
        }

        public override StatsObject GetStatistics(string nodeId)
        {
            return new StatsObject();
        }

        public List<object> GetTemplatesFromItems()
        {
            var items = AllItems ?? new List<BaseModel>();
            // Counts only nodes of type Item, grouped by template (or type when the template is
            // blank), ordered by count descending and then by name.
            return items.Where(i => i != null && string.Equals(i.Type, "Item", StringComparison.OrdinalIgnoreCase))
                .GroupBy(i => string.IsNullOrWhiteSpace(i.TemplateName)
                    ? (string.IsNullOrWhiteSpace(i.Type) ? "Item" : i.Type.Trim())
                    : i.TemplateName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    id = g.Key,
                    type = "Template",
                    name = g.Key,
                    usageCount = g.Count(),
                    path = (string)null
                })
                .OrderByDescending(x => x.usageCount)
                .ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Loads fields into each shared item model as a side effect. Every field name not starting
        /// with "__" is reported with type "string".
        /// </summary>
        public List<object> GetContentTypesWithFields()
        {
            var items = AllItems ?? new List<BaseModel>();
            var typeItems = items.Where(i => i != null && string.Equals(i.Type, "Item", StringComparison.OrdinalIgnoreCase)).ToList();
            var templateUsage = new Dictionary<string, (int itemCount, Dictionary<string, string> fields)>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in typeItems)
            {
                var templateName = string.IsNullOrWhiteSpace(item.TemplateName)
                    ? (string.IsNullOrWhiteSpace(item.Type) ? "Item" : item.Type.Trim())
                    : item.TemplateName.Trim();

                // The tuple is a value type, so the updated copy must be written back to the
                // dictionary on each path, including the failure path below.
                if (!templateUsage.TryGetValue(templateName, out var usage))
                    usage = (0, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                usage.itemCount++;

                try
                {
                    LoadItemFields(item);
                }
                catch
                {
                    // An item whose fields fail to load still counts toward its template.
                    templateUsage[templateName] = usage;
                    continue;
                }

                var fields = item.Fields ?? item.FieldsList;
                if (fields != null)
                {
                    foreach (var f in fields)
                    {
                        var fieldName = (f.Name ?? f.FieldName)?.Trim();
                        if (string.IsNullOrEmpty(fieldName) || fieldName.StartsWith("__", StringComparison.Ordinal))
                            continue;
                        if (!usage.fields.ContainsKey(fieldName))
                            usage.fields[fieldName] = "string";
                    }
                }

                templateUsage[templateName] = usage;
            }

            // The built-in template names are listed but hidden from the editor.
            var specialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Folder", "JsonFile", "JsonItem" };
            var results = new List<object>();
            foreach (var kvp in templateUsage.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var fieldsList = kvp.Value.fields
                    .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(f => (object)new
                    {
                        name = f.Key,
                        type = f.Value
                    })
                    .ToList();
                results.Add(new
                {
                    id = kvp.Key,
                    name = kvp.Key,
                    itemCount = kvp.Value.itemCount,
                    showInEditor = !specialNames.Contains(kvp.Key),
                    fields = fieldsList
                });
            }

            return results;
        }

        public override bool IsMediaItem(BaseModel item)
        {
            // This source has no media items; images are resolved only through
            // TryGetRelatedMediaBytesForImport.
            return false;
        }

        public override byte[] GetMediaItemBlob(BaseModel item)
        {
            return null;
        }

        /// <summary>
        /// A value that names an image file by its path inside this source's folder resolves to the
        /// file's bytes. Paths that lead outside the folder, and files that are not images, do not.
        /// </summary>
        public override bool TryGetRelatedMediaBytesForImport(string rawValue, BaseModel contentItem, out byte[] bytes,
            out string mimeType, out string fileNameStem, out string resolvedSourceUrl)
        {
            // The base call assigns every out parameter, so the early false returns below leave
            // the values it set.
            base.TryGetRelatedMediaBytesForImport(rawValue, contentItem, out bytes, out mimeType, out fileNameStem, out resolvedSourceUrl);
            var sourceDir = SourceDirectoryFullPath;
            var rel = CustomSourceNodeIds.NormalizeRel(rawValue?.Trim());
            if (string.IsNullOrEmpty(sourceDir) || rel.Length == 0)
                return false;

            // Both paths are made absolute so ".." segments are resolved before the containment
            // check.
            var sourceFull = Path.GetFullPath(sourceDir);
            var physical = Path.GetFullPath(Path.Combine(sourceFull, rel.Replace('/', Path.DirectorySeparatorChar)));
            var ext = Path.GetExtension(physical);
            // The separator is appended before the prefix check, so a sibling folder "src2" does
            // not pass as being inside "src".
            if (!physical.StartsWith(sourceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !MediaExtensionRegistry.IsImage(ext) || !File.Exists(physical))
                return false;

            bytes = File.ReadAllBytes(physical);
            mimeType = MediaExtensionRegistry.GuessImageMimeFromExtension(ext);
            fileNameStem = Path.GetFileNameWithoutExtension(physical);
            resolvedSourceUrl = physical;
            return true;
        }

        public string TryGetManifestDisplayTitle()
        {
            // Works from the manifest text last loaded, not from the disk.
            var json = ManifestJson;
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                var jo = JObject.Parse(json);
                // The first present key decides. A numeric "title" yields null and does not fall
                // back to "name".
                var titleToken = jo["title"] ?? jo["name"] ?? jo["displayName"];
                var title = titleToken != null && titleToken.Type == JTokenType.String ? titleToken.Value<string>() : null;
                return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blank gives "/", and a missing leading slash is added, so "items" becomes "/items".
        /// Escapes and trailing slashes are left as they are.
        /// </summary>
        private static string NormalizeJsonPointer(string pointer)
        {
            if (string.IsNullOrWhiteSpace(pointer))
                return "/";
            var p = pointer.Trim();
            if (!p.StartsWith("/", StringComparison.Ordinal))
                p = "/" + p;
            return p;
        }

        private bool IsArrayMarkedAsItemList(string fileRel, string pointer)
        {
            return FindManifestArrayEntry(fileRel, pointer) != null;
        }

        /// <summary>
        /// Walks the pointer from the root, unescaping "~1" before "~0". An index outside an array,
        /// a key on a scalar, or a missing key gives null.
        /// </summary>
        private static JToken ResolveJsonPointer(JToken root, string pointer)
        {
            if (root == null)
                return null;
            var norm = NormalizeJsonPointer(pointer);
            if (norm == "/")
                return root;
            var cur = root;
            foreach (var seg in norm.TrimStart('/').Split('/'))
            {
                if (cur == null)
                    return null;
                var key = seg.Replace("~1", "/").Replace("~0", "~");
                // A numeric segment counts as an index only on arrays; on objects it is an
                // ordinary key.
                if (cur is JArray ja && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
                {
                    if (idx < 0 || idx >= ja.Count)
                        return null;
                    cur = ja[idx];
                    continue;
                }

                if (cur is JObject jo)
                {
                    cur = jo[key];
                    continue;
                }

                return null;
            }

            return cur;
        }

        /// <summary>
        /// Answers from the manifest rows alone, without building the tree.
        /// </summary>
        public bool TryGetArrayAsItemsMarked(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
                return false;
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (!CustomSourceNodeIds.TryParseJsonNode(nodeId, out var fileRel, out var pointer))
                    return false;
                return FindManifestArrayEntry(fileRel, pointer) != null;
            }
        }

        /// <summary>
        /// Returns default details for a blank id or a node that is not a JSON node, and returns
        /// early without array facts when the node does not point at an array.
        /// </summary>
        public CustomArrayAsItemsModeDetails GetCustomArrayAsItemsModeDetails(string nodeId)
        {
            var details = new CustomArrayAsItemsModeDetails();
            if (string.IsNullOrEmpty(nodeId))
                return details;

            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (!CustomSourceNodeIds.TryParseJsonNode(nodeId, out var fileRel, out var pointer))
                    return details;

                var entry = FindManifestArrayEntry(fileRel, pointer);
                details.Marked = entry != null;
                if (entry != null)
                {
                    details.IdField = entry.IdField ?? "";
                    details.ItemTemplateName = entry.ItemTemplateName ?? "";
                    details.DisplayNameFields = new List<string>(entry.DisplayNameFields);
                }

                // Reads the file from disk, so the array facts reflect the file, not the cached
                // tree.
                if (!TryGetJsonArrayForJsonTreeNode(nodeId, out var arr, out _))
                    return details;

                details.HasObjectElements = ArrayHasObjectElement(arr);
                details.CandidateFields = CollectArrayObjectFieldCandidates(arr);
                return details;
            }
        }

        private static bool ArrayHasObjectElement(JArray arr)
        {
            foreach (var token in arr)
            {
                if (token is JObject)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Property names from every object element, deduplicated ignoring case and sorted.
        /// </summary>
        private static List<string> CollectArrayObjectFieldCandidates(JArray arr)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in arr)
            {
                if (!(token is JObject jo))
                    continue;
                foreach (var prop in jo.Properties())
                    set.Add(prop.Name);
            }

            var list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Drops blank names and trims the rest while keeping order; duplicates are kept.
        /// </summary>
        private static List<string> SanitizeDisplayNameFields(IList<string> raw)
        {
            var list = new List<string>();
            if (raw == null)
                return list;
            foreach (var f in raw)
            {
                if (string.IsNullOrWhiteSpace(f))
                    continue;
                list.Add(f.Trim());
            }

            return list;
        }

        private static bool PropertyInCandidates(string name, IList<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(name) || candidates == null)
                return false;
            foreach (var c in candidates)
            {
                if (string.Equals(c, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sets a user-facing error message for each failure case instead of throwing.
        /// </summary>
        private bool TryGetJsonArrayForJsonTreeNode(string nodeId, out JArray arr, out string error)
        {
            arr = null;
            error = null;
            if (!CustomSourceNodeIds.TryParseJsonNode(nodeId, out var fileRel, out var pointer))
            {
                error = "Not a JSON tree node.";
                return false;
            }

            var normFile = CustomSourceNodeIds.NormalizeRel(fileRel);
            var normPtr = NormalizeJsonPointer(pointer);

            var dir = SourceDirectoryFullPath;
            if (string.IsNullOrEmpty(dir))
            {
                error = "Source folder is not available.";
                return false;
            }

            var physical = Path.Combine(dir, normFile.Replace('/', Path.DirectorySeparatorChar));
            // Rejects file paths that resolve outside the source folder.
            if (!Path.GetFullPath(physical).StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                error = "Invalid JSON file path.";
                return false;
            }

            if (!File.Exists(physical))
            {
                error = "JSON file not found.";
                return false;
            }

            try
            {
                var text = File.ReadAllText(physical);
                // A blank file deserializes to null, which the next check reports as not being an
                // array.
                var root = JsonConvert.DeserializeObject<JToken>(text, SourceJsonSettings);
                var at = ResolveJsonPointer(root, normPtr);
                if (at == null || at.Type != JTokenType.Array)
                {
                    error = "This node does not reference a JSON array.";
                    return false;
                }

                arr = (JArray)at;
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not parse JSON file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds or removes a row in manifest <c>arraysTreatedAsItemLists</c>. Returns error message when invalid.
        /// </summary>
        public string TrySetArrayAsItemsMarked(string nodeId, bool mark, string idField, IList<string> displayNameFields,
            string itemTemplateName = null)
        {
            // Returns null on success or an error message. Manifest edits read the file from disk
            // instead of the cached text, and the manifest is reloaded and the tree dropped
            // afterwards.
            if (string.IsNullOrEmpty(nodeId))
                return "nodeId is required.";

            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (!CustomSourceNodeIds.TryParseJsonNode(nodeId, out var fileRel, out var pointer))
                    return "Not a JSON tree node.";

                if (!CustomSourcesLayout.TrySanitizeFolderName(_connectionString, out var safeFolder, out var pathErr))
                    return pathErr ?? "Invalid connection folder.";

                var normFile = CustomSourceNodeIds.NormalizeRel(fileRel);
                var normPtr = NormalizeJsonPointer(pointer);
                var sourceDir = SourceDirectoryFullPath;
                if (string.IsNullOrEmpty(sourceDir))
                    return "Source folder is not available.";

                JArray arr = null;
                if (mark)
                {
                    // Validation happens only when marking. An array of objects needs an id field
                    // and at least one display field, each matching a property found on some
                    // element; arrays without objects need neither.
                    if (!TryGetJsonArrayForJsonTreeNode(nodeId, out arr, out var loadErr))
                        return loadErr;

                    if (ArrayHasObjectElement(arr))
                    {
                        var candidates = CollectArrayObjectFieldCandidates(arr);
                        var trimmedIdField = (idField ?? "").Trim();
                        if (string.IsNullOrEmpty(trimmedIdField))
                            return "Select an ID field for items in this array.";
                        var displaySelected = SanitizeDisplayNameFields(displayNameFields);
                        if (displaySelected.Count == 0)
                            return "Add at least one display name field.";
                        if (!PropertyInCandidates(trimmedIdField, candidates))
                            return "ID field must match a property name on object items in this array.";
                        foreach (var f in displaySelected)
                        {
                            if (!PropertyInCandidates(f, candidates))
                                return "Display name field '" + f + "' is not a property on object items in this array.";
                        }
                    }
                }

                // The manifest is read afresh from disk so edits made outside this class are kept.
                var manifestPath = Path.Combine(sourceDir, ManifestFileName);
                JObject manifest;
                try
                {
                    if (File.Exists(manifestPath))
                    {
                        var existing = File.ReadAllText(manifestPath);
                        manifest = string.IsNullOrWhiteSpace(existing)
                            ? new JObject()
                            : JObject.Parse(existing);
                    }
                    else
                        manifest = new JObject();
                }
                catch (Exception ex)
                {
                    return "Could not read manifest.json: " + ex.Message;
                }

                // A missing or non-array value under the key is replaced by a new empty array.
                if (!(manifest[ManifestArrayAsItemsProperty] is JArray list))
                {
                    list = new JArray();
                    manifest[ManifestArrayAsItemsProperty] = list;
                }

                // Rows for the same file and pointer are removed first, so marking replaces the
                // old row and unmarking deletes it. Removal waits until after the loop because a
                // JArray cannot change while it is being enumerated.
                var toRemove = new List<JToken>();
                foreach (var item in list)
                {
                    if (!(item is JObject o))
                        continue;
                    var f = o["file"]?.Value<string>();
                    var p = o["pointer"]?.Value<string>();
                    if (string.IsNullOrWhiteSpace(f) || string.IsNullOrWhiteSpace(p))
                        continue;
                    if (string.Equals(CustomSourceNodeIds.NormalizeRel(f), normFile, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(NormalizeJsonPointer(p), normPtr, StringComparison.Ordinal))
                        toRemove.Add(item);
                }

                foreach (var r in toRemove)
                    r.Remove();

                if (mark)
                {
                    var row = new JObject
                    {
                        ["file"] = normFile,
                        ["pointer"] = normPtr
                    };
                    var tmpl = SanitizeItemTemplateName(itemTemplateName);
                    if (!string.IsNullOrEmpty(tmpl))
                        row["templateName"] = tmpl;
                    // The id field and display fields are written only for arrays that contain
                    // objects.
                    if (arr != null && ArrayHasObjectElement(arr))
                    {
                        var trimmedIdField = (idField ?? "").Trim();
                        var displaySelected = SanitizeDisplayNameFields(displayNameFields);
                        row["idField"] = trimmedIdField;
                        row["displayNameFields"] = new JArray(displaySelected.Select(x => (JToken)new JValue(x)).ToArray());
                    }

                    list.Add(row);
                }

                try
                {
                    // Written indented as UTF-8 without a byte order mark.
                    File.WriteAllText(manifestPath, manifest.ToString(Formatting.Indented), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    return "Could not write manifest.json: " + ex.Message;
                }

                // The manifest is reloaded before the tree is dropped, so the next build sees the
                // new rows.
                TryLoadManifest(safeFolder);
                InvalidateTreeCache();

                return null;
            }
        }

        /// <summary>Add a physical folder or (optionally) a JSON file under a physical folder (not inside a JSON file).</summary>
        public string TryAddChild(string parentNodeId, string entryName, bool asJsonFile, out string createdRelativePath)
        {
            // Returns null on success or an error message. New entries may be placed only under
            // the root or a physical folder node.
            createdRelativePath = null;
            var sourceDir = SourceDirectoryFullPath;
            if (string.IsNullOrEmpty(sourceDir))
                return "Source folder is not available.";

            if (!TryResolvePhysicalContainer(parentNodeId, sourceDir, out var containerAbs, out var containerRel))
                return "Items can only be added under the root folder or a physical subfolder (not inside JSON structure).";

            if (!TrySanitizeNewEntryName(entryName, asJsonFile, out var safeName, out var nameErr))
                return nameErr;

            var newRel = string.IsNullOrEmpty(containerRel) ? safeName : containerRel + "/" + safeName;
            var newPhysical = Path.GetFullPath(Path.Combine(containerAbs, safeName));
            // Rejects any result that resolves outside the source folder.
            if (!newPhysical.StartsWith(Path.GetFullPath(sourceDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "Invalid path.";

            if (asJsonFile)
            {
                if (File.Exists(newPhysical) || Directory.Exists(newPhysical))
                    return "A file or folder with that name already exists.";
                // A new JSON file starts as an empty object, which expands to a file node with no
                // children.
                File.WriteAllText(newPhysical, "{}\r\n");
            }
            else
            {
                if (File.Exists(newPhysical) || Directory.Exists(newPhysical))
                    return "A file or folder with that name already exists.";
                // Existing files and folders are refused before anything is created, so nothing is
                // overwritten.
                Directory.CreateDirectory(newPhysical);
            }

            createdRelativePath = CustomSourceNodeIds.NormalizeRel(newRel);
            InvalidateTreeCache();
            return null;
        }

        /// <summary>Creates a single JSON file under a physical folder from raw JSON text (import / paste).</summary>
        public string TryAddJsonFileWithContent(string parentNodeId, string fileName, string jsonBody,
            out string createdRelativePath)
        {
            // Returns null on success or an error message. The body is parsed only to validate it,
            // and the original text is what gets written.
            createdRelativePath = null;
            var sourceDir = SourceDirectoryFullPath;
            if (string.IsNullOrEmpty(sourceDir))
                return "Source folder is not available.";

            if (!TryResolvePhysicalContainer(parentNodeId, sourceDir, out var containerAbs, out var containerRel))
                return "Items can only be added under the root folder or a physical subfolder (not inside JSON structure).";

            // Empty content is rejected before parsing.
            if (string.IsNullOrWhiteSpace(jsonBody))
                return "JSON content is empty.";

            try
            {
                JToken.Parse(jsonBody);
            }
            catch (JsonReaderException jex)
            {
                return "Invalid JSON: " + jex.Message;
            }
            catch (Exception ex)
            {
                return "Invalid JSON: " + ex.Message;
            }

            if (!TrySanitizeNewEntryName(fileName, true, out var safeName, out var nameErr))
                return nameErr;

            var newRel = string.IsNullOrEmpty(containerRel) ? safeName : containerRel + "/" + safeName;
            var newPhysical = Path.GetFullPath(Path.Combine(containerAbs, safeName));
            if (!newPhysical.StartsWith(Path.GetFullPath(sourceDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "Invalid path.";

            if (File.Exists(newPhysical) || Directory.Exists(newPhysical))
                return "A file or folder with that name already exists.";

            File.WriteAllText(newPhysical, jsonBody, new UTF8Encoding(false));
            createdRelativePath = CustomSourceNodeIds.NormalizeRel(newRel);
            InvalidateTreeCache();
            return null;
        }

        /// <summary>Deletes a physical JSON file and removes its manifest list entries.</summary>
        public string TryDeletePhysicalFile(string nodeId)
        {
            // Only physical file nodes can be deleted. Containment is checked before any file work
            // is done.
            if (string.IsNullOrEmpty(nodeId))
                return "nodeId is required.";

            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (!CustomSourcesLayout.TrySanitizeFolderName(_connectionString, out var safeFolder, out var pathErr))
                    return pathErr ?? "Invalid connection folder.";

                if (!CustomSourceNodeIds.TryParsePhysicalFile(nodeId, out var fileRel))
                    return "Only physical files can be deleted (not JSON tree nodes or folders).";

                var normFile = CustomSourceNodeIds.NormalizeRel(fileRel);
                var sourceDir = SourceDirectoryFullPath;
                if (string.IsNullOrEmpty(sourceDir))
                    return "Source folder is not available.";

                var sourceFull = Path.GetFullPath(sourceDir);
                var physical = Path.GetFullPath(Path.Combine(sourceFull, normFile.Replace('/', Path.DirectorySeparatorChar)));
                if (!physical.StartsWith(sourceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "Invalid path.";

                if (!File.Exists(physical))
                    return "File not found.";

                // The manifest is read before the delete, so a read failure leaves the file in
                // place.
                var manifestPath = Path.Combine(sourceFull, ManifestFileName);
                JObject manifest;
                try
                {
                    if (File.Exists(manifestPath))
                    {
                        var existing = File.ReadAllText(manifestPath);
                        manifest = string.IsNullOrWhiteSpace(existing) ? new JObject() : JObject.Parse(existing);
                    }
                    else
                        manifest = new JObject();
                }
                catch (Exception ex)
                {
                    return "Could not read manifest.json: " + ex.Message;
                }

                try
                {
                    File.Delete(physical);
                }
                catch (Exception ex)
                {
                    return "Could not delete file: " + ex.Message;
                }

                // Every manifest row for the deleted file is removed, whatever its pointer.
                RemoveArrayAsItemsManifestEntriesForFile(manifest, normFile);
                try
                {
                    File.WriteAllText(manifestPath, manifest.ToString(Formatting.Indented), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    // At this point the file is already gone, so the message reports the partial
                    // result.
                    return "File was deleted, but manifest.json could not be updated: " + ex.Message;
                }

                TryLoadManifest(safeFolder);
                InvalidateTreeCache();
                return null;
            }
        }

        /// <summary>
        /// Walks backwards so removing a row does not shift rows still to be visited, and drops the
        /// key once the list is empty.
        /// </summary>
        private static void RemoveArrayAsItemsManifestEntriesForFile(JObject manifest, string normFileRel)
        {
            if (manifest == null || string.IsNullOrEmpty(normFileRel))
                return;
            if (!(manifest[ManifestArrayAsItemsProperty] is JArray list) || list.Count == 0)
                return;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (!(list[i] is JObject o))
                    continue;
                var file = o["file"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(file))
                    continue;
                if (string.Equals(CustomSourceNodeIds.NormalizeRel(file), normFileRel, StringComparison.OrdinalIgnoreCase))
                    list[i].Remove();
            }

            if (list.Count == 0)
                manifest.Property(ManifestArrayAsItemsProperty)?.Remove();
        }

        /// <summary>
        /// Nodes that belong to the import boundary: direct children of the root only (non-recursive) or all descendants.
        /// </summary>
        public List<BaseModel> GetItemsInImportScope(string rootNodeId, bool recursive)
        {
            // Builds the tree when needed and then scopes it under the lock.
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (_allItems == null)
                    BuildTreeLocked();
                return GetItemsInImportScopeCore(rootNodeId, recursive, _allItems);
            }
        }

        /// <summary>
        /// The root node itself is never part of the result. Recursive mode returns all descendants
        /// found through ParentId, and non-recursive mode returns direct children only; both keep
        /// tree order.
        /// </summary>
        private static List<BaseModel> GetItemsInImportScopeCore(string rootNodeId, bool recursive, List<BaseModel> all)
        {
            if (all == null || all.Count == 0 || string.IsNullOrEmpty(rootNodeId))
                return new List<BaseModel>();

            IEnumerable<BaseModel> scoped;
            if (recursive)
            {
                var byParent = all
                    .Where(i => !string.IsNullOrEmpty(i.ParentId))
                    .GroupBy(i => i.ParentId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
                var descendants = new HashSet<BaseModel>();
                // Visited nodes stop a node from being walked twice, so an id that appears as its
                // own ancestor cannot loop.
                void DescendChildren(string pid)
                {
                    if (!byParent.TryGetValue(pid, out var kids))
                        return;
                    foreach (var kid in kids)
                    {
                        if (string.IsNullOrEmpty(kid.Id))
                            continue;
                        if (descendants.Add(kid))
                            DescendChildren(kid.Id);
                    }
                }

                DescendChildren(rootNodeId);
                // The descendant nodes themselves, in tree order; a node outside that shares an
                // id with one of them stays out.
                scoped = all.Where(descendants.Contains);
            }
            else
            {
                scoped = all.Where(i => string.Equals(i.ParentId, rootNodeId, StringComparison.OrdinalIgnoreCase));
            }

            return scoped.ToList();
        }

        /// <summary>Field names and group labels for import-mapping prefill, sorted by name; system columns always included: "Item Name", "Item Path", "Item Id".</summary>
        public List<(string FieldName, string GroupLabel)> GetAggregateImportFieldTuples(string rootNodeId, bool recursive)
        {
            // The three system names are added first, so they win over same-named fields. Names
            // are deduplicated ignoring case and the first group label wins. The final sort means
            // the system names do not stay at the front.
            lock (_lock)
            {
                EnsureFolderAndManifestIfNameValid();
                if (_allItems == null)
                    BuildTreeLocked();
                var scoped = GetItemsInImportScopeCore(rootNodeId, recursive, _allItems);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var tuples = new List<(string FieldName, string GroupLabel)>();

                void AddField(string fieldName, string groupLabel)
                {
                    if (string.IsNullOrWhiteSpace(fieldName))
                        return;
                    var key = fieldName.Trim();
                    if (!seen.Add(key))
                        return;
                    tuples.Add((key, groupLabel ?? ""));
                }

                AddField("Item Name", "System");
                AddField("Item Path", "System");
                AddField("Item Id", "System");

                foreach (var item in scoped)
                {
                    if (item == null || string.IsNullOrEmpty(item.Id))
                        continue;
                    try
                    {
                        // Loads fields into the shared item model as a side effect; an item that
                        // fails is skipped.
                        LoadItemFields(item);
                    }
                    catch
                    {
                        continue;
                    }

                    var fields = item.Fields ?? item.FieldsList;
                    if (fields == null)
                        continue;
                    // The group label is the template name, or the node type when no template is
                    // set.
                    var group = !string.IsNullOrWhiteSpace(item.TemplateName)
                        ? item.TemplateName
                        : (item.Type ?? "Item");
                    foreach (var f in fields)
                    {
                        var name = (f.Name ?? f.FieldName)?.Trim();
                        if (string.IsNullOrWhiteSpace(name))
                            continue;
                        AddField(name, group);
                    }
                }

                tuples.Sort((a, b) => string.Compare(a.FieldName, b.FieldName, StringComparison.OrdinalIgnoreCase));
                return tuples;
            }
        }

        /// <summary>
        /// ".json" is appended before the checks, so "notes" becomes "notes.json" and the
        /// 120-character limit counts the extension.
        /// </summary>
        private static bool TrySanitizeNewEntryName(string name, bool asJsonFile, out string safe, out string error)
        {
            safe = null;
            error = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Name is required.";
                return false;
            }

            var trimmed = name.Trim();
            if (asJsonFile && !trimmed.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                trimmed += ".json";

            if (trimmed.Length > 120)
            {
                error = "Name is too long.";
                return false;
            }

            // Path separators are refused even where the platform would allow them, so a name
            // stays a single path segment.
            if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || trimmed.IndexOf('/') >= 0 || trimmed.IndexOf('\\') >= 0)
            {
                error = "Name contains invalid characters.";
                return false;
            }

            if (string.Equals(trimmed, ManifestFileName, StringComparison.OrdinalIgnoreCase))
            {
                error = "This name is reserved.";
                return false;
            }

            safe = trimmed;
            return true;
        }

        /// <summary>
        /// The root id, compared ordinally, maps to the source folder itself. Any other id must
        /// parse as a physical folder id that resolves inside the root and exists on disk.
        /// </summary>
        private static bool TryResolvePhysicalContainer(string parentNodeId, string sourceRoot, out string absoluteDir, out string relativeDir)
        {
            absoluteDir = null;
            relativeDir = null;
            var fullRoot = Path.GetFullPath(sourceRoot);

            if (string.Equals(parentNodeId, RootNodeId, StringComparison.Ordinal))
            {
                absoluteDir = fullRoot;
                relativeDir = "";
                return true;
            }

            if (!CustomSourceNodeIds.TryParsePhysicalDir(parentNodeId, out var rel))
                return false;

            absoluteDir = Path.GetFullPath(Path.Combine(fullRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // A separator is added to both sides so the root folder itself is accepted while
            // "src2" next to "src" is not.
            if (!(absoluteDir + Path.DirectorySeparatorChar).StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!Directory.Exists(absoluteDir))
                return false;
            relativeDir = CustomSourceNodeIds.NormalizeRel(rel);
            return true;
        }
    }
}
