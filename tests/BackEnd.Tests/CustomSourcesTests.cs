/*
 * Exercises the file-backed custom source repository against a temporary folder. Each test writes
 * JSON files and folders under a fresh root and points a repository at its shop subfolder. It then
 * checks the node tree, field loading, import scopes, manifest-driven array-as-items mode, file
 * edits, media lookup and path containment. Node ids follow the scheme the assertions rely on: the
 * root id, d| plus a relative folder path, f| plus a relative file path, and JsonNode ids built
 * from a file and a JSON pointer. The manifest file supplies settings and never appears as a node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon.CustomSources;
using Syridor.Chameleon.Shared.Models;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor and Dispose bracket every
    /// test with its own folder.
    /// </summary>
    public class CustomSourcesTests : IDisposable
    {
        /// <summary>
        /// Id of the tree's top node, which is the parent of top-level folders and files.
        /// </summary>
        private const string Root = "custom-root";
        /// <summary>
        /// An ISO 8601 timestamp, used to check that date-like strings are not converted.
        /// </summary>
        private const string Iso = "2024-05-01T10:00:00Z";
        private readonly string _temp;
        private readonly string _root;
        private readonly CustomSourcesRepository _repo;

        public CustomSourcesTests()
        {
            // The Guid suffix keeps repeated or parallel runs from sharing a folder.
            _temp = Path.Combine(Path.GetTempPath(), "custom-sources-" + Guid.NewGuid().ToString("N"));
            _root = Path.Combine(_temp, "root");
            Directory.CreateDirectory(Path.Combine(_root, "shop"));
            // The layout gets the root through a callback, and sources are resolved beneath it.
            CustomSourcesLayout.Configure(() => _root);
            // ConnectionString names the source subfolder under the root.
            _repo = new CustomSourcesRepository { ConnectionString = "shop" };
        }

        public void Dispose()
        {
            if (Directory.Exists(_temp))
                Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Writes text relative to the source folder, creating any missing directories, and returns
        /// the full path.
        /// </summary>
        private string Write(string rel, string text)
        {
            var path = Path.Combine(_root, "shop", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds the node id of a JSON value from its file's relative path and a JSON pointer.
        /// </summary>
        private static string J(string file, string pointer) => CustomSourceNodeIds.JsonNode(file, pointer);

        /// <summary>
        /// SingleOrDefault returns null when no node has the id and throws if two nodes share it.
        /// </summary>
        private BaseModel Node(string id) => _repo.AllItems.SingleOrDefault(n => n.Id == id);

        private Dictionary<string, string> Fields(BaseModel node)
        {
            // Fields must be loaded onto the node before they can be read.
            _repo.LoadItemFields(node);
            return node.Fields.ToDictionary(f => f.Name, f => f.Value);
        }

        [Fact]
        public void Job_BuildsTreeFromFoldersAndJson_LoadsFields_AndScopesImport()
        {
            // The manifest's title names the root node, but the manifest gets no node of its own.
            Write("manifest.json", "{\"title\":\"Shop\"}");
            Write("sub/extra.json", "{\"k\":\"v\"}");
            Write("catalog.json", "{\"count\":3,\"meta\":{\"owner\":\"Ann\",\"tags\":[\"x\",\"y\"]}}");
            _repo.Init();

            var tree = _repo.AllItems;
            Assert.Equal("Shop", tree[0].Name);
            Assert.Equal(Root, tree[0].Id);
            Assert.Null(Node("f|manifest.json"));
            // Folders hang under the root, and files hang under their folder.
            Assert.Equal(Root, Node("d|sub").ParentId);
            Assert.Equal("d|sub", Node("f|sub/extra.json").ParentId);
            // Top-level members of a file whose root is an object hang directly under the file
            // node.
            Assert.Equal("f|catalog.json", Node(J("catalog.json", "/meta")).ParentId);
            Assert.Equal("JsonArray", Node(J("catalog.json", "/meta/tags")).TemplateName);
            // Array elements are addressed by index, so /meta/tags/1 is the second tag, and
            // scalars expose their text in a value field, numbers included.
            Assert.Equal("y", Fields(Node(J("catalog.json", "/meta/tags/1")))["value"]);
            Assert.Equal("3", Fields(Node(J("catalog.json", "/count")))["value"]);
            Assert.True(Node("d|sub").HasChildren);

            // A non-deep scope yields only the root's direct children, in this order.
            Assert.Equal(new[] { "d|sub", "f|catalog.json" }, _repo.GetItemsInImportScope(Root, false).Select(n => n.Id));
            var deep = _repo.GetItemsInImportScope("f|catalog.json", true).Select(n => n.Id).ToList();
            // The six nodes are count, meta, owner, tags and the two tag elements; the file node
            // itself is not counted.
            Assert.Equal(6, deep.Count);
            Assert.Contains(J("catalog.json", "/meta/owner"), deep);
            // Each tuple pairs a field name with the template it comes from, including a system
            // Item Id field.
            var tuples = _repo.GetAggregateImportFieldTuples("f|catalog.json", true);
            Assert.Contains(("Item Id", "System"), tuples);
            Assert.Contains(("value", "JsonItem"), tuples);
        }

        [Fact]
        public void ArrayAsItems_ManifestGivesPublicIds_DisplayNames_Templates_AndDisambiguation()
        {
            // The first sku has surrounding spaces that are trimmed to A1, and the second element
            // has no sku and an empty first name.
            Write("people.json", "{\"people\":[{\"sku\":\" A1 \",\"first\":\"Ann\",\"last\":\"Lee\",\"tags\":[1]},{\"first\":\"\"}]}");
            Write("sub/staff.json", "[{\"sku\":\"A1\",\"first\":\"Bo\"}]");
            // The two rows use idField and id, templateName and itemTemplateName, and pointers
            // with and without a leading slash; "/" selects the file's root array.
            Write("manifest.json", "{\"arraysTreatedAsItemLists\":[" +
                "{\"file\":\"people.json\",\"pointer\":\"people\",\"idField\":\"sku\",\"templateName\":\"Person\",\"displayNameFields\":[\"first\",\"last\"]}," +
                "{\"file\":\"sub/staff.json\",\"pointer\":\"/\",\"id\":\"sku\",\"itemTemplateName\":\"Staff\",\"displayNameFields\":[\"first\"]}]}");

            // Technical id of the first person, which stays reachable as FullUrl and as a hidden
            // field.
            var tech = J("people.json", "/people/0");
            var ann = _repo.TryGetNode("A1", null, "Person");
            // Display-name fields are joined with a middle dot.
            Assert.Equal(("Ann · Lee", "Person", tech), (ann.Name, ann.TemplateName, ann.FullUrl));
            var f = Fields(ann);
            Assert.Equal(tech, f["__chameleonTreeNodeId"]);
            Assert.Equal("A1", f["__itemId"]);
            Assert.Equal("[1]", f["tags"]);
            // The id field is not repeated among the item's fields, while a nested array appears
            // as JSON text.
            Assert.False(f.ContainsKey("sku"));
            // Children of a marked element hang under its public id rather than its technical id.
            Assert.Equal("A1", Node(J("people.json", "/people/0/tags")).ParentId);
            var noId = Node(J("people.json", "/people/1"));
            // With no id the element keeps its technical id, and with an empty display name its
            // name falls back to its array index in brackets, so [1] for the second element.
            Assert.Equal(("[1]", "Person"), (noId.Name, noId.TemplateName));

            Assert.Equal("Bo", _repo.TryGetNode("A1", null, "Staff").Name);
            // Both sources give the public id A1, so both technical ids are listed, the staff
            // element first.
            Assert.Equal(new[] { J("sub/staff.json", "/0"), tech }, _repo.GetTechnicalNodeIdsForPublicId("A1"));
            // A deep scope takes its own nodes, not an outside node that shares their public id.
            Assert.Equal(new[] { "Bo" }, _repo.GetItemsInImportScope("d|sub", true).Where(n => n.Id == "A1").Select(n => n.Name));
            // The shared id resolves to the staff element, the first technical id listed.
            Assert.Equal(J("sub/staff.json", "/0"), _repo.ResolveTechnicalNodeId("A1"));

            // Details are read from the array node, and the candidate fields are the sorted union
            // of the keys of its object elements.
            var details = _repo.GetCustomArrayAsItemsModeDetails(J("people.json", "/people"));
            Assert.True(details.Marked && details.HasObjectElements);
            Assert.Equal("sku", details.IdField);
            Assert.Equal(new[] { "first", "last", "sku", "tags" }, details.CandidateFields);

            var people = J("people.json", "/people");
            // A whitespace-only id field counts as missing.
            Assert.Equal("Select an ID field for items in this array.", _repo.TrySetArrayAsItemsMarked(people, true, " ", new[] { "first" }));
            Assert.Equal("Add at least one display name field.", _repo.TrySetArrayAsItemsMarked(people, true, "sku", new string[0]));
            // The id field must be one of the candidate fields.
            Assert.StartsWith("ID field must match", _repo.TrySetArrayAsItemsMarked(people, true, "nope", new[] { "first" }));
            // Unmarking needs neither an id field nor display names, and null means success.
            Assert.Null(_repo.TrySetArrayAsItemsMarked(people, false, null, null));
            Assert.False(_repo.TryGetArrayAsItemsMarked(people));
            // After unmarking, A1 names only the staff element, and the people element is a plain
            // JsonObject under its technical id.
            Assert.Equal("Staff", Node("A1").TemplateName);
            Assert.Equal("JsonObject", Node(tech).TemplateName);
        }

        [Fact]
        public void FileEdits_AddFolderAndFiles_RejectBadJsonAndReservedName_DeleteDropsManifestRows()
        {
            Write("data.json", "{\"list\":[1,2]}");
            // Null means success, and the new relative path comes back through the out parameter.
            Assert.Null(_repo.TryAddChild(Root, "sub", false, out var folder));
            Assert.Equal("sub", folder);
            Assert.Equal("A file or folder with that name already exists.", _repo.TryAddChild(Root, "sub", false, out _));
            // Adding a file appends .json to the name.
            Assert.Null(_repo.TryAddChild("d|sub", "prices", true, out var file));
            Assert.Equal("sub/prices.json", file);
            // The content is a root array, so its "/" node takes the file's stem as its name.
            Assert.Null(_repo.TryAddJsonFileWithContent("d|sub", "list", "[1,2]", out var listRel));
            Assert.Equal("sub/list.json", listRel);
            Assert.Equal("list", Node(J("sub/list.json", "/")).Name);
            Assert.NotNull(Node("f|sub/prices.json"));
            // Children can only be added under the root or a folder, not under a JSON node.
            Assert.StartsWith("Items can only be added under", _repo.TryAddChild(J("data.json", "/list"), "x", false, out _));

            // The content is checked before anything is written, so invalid or blank JSON leaves
            // no file behind.
            Assert.StartsWith("Invalid JSON", _repo.TryAddJsonFileWithContent(Root, "bad", "{ not json", out _));
            Assert.Equal("JSON content is empty.", _repo.TryAddJsonFileWithContent(Root, "blank", "  ", out _));
            // The manifest name is reserved regardless of letter case and with or without the
            // .json extension.
            Assert.Equal("This name is reserved.", _repo.TryAddChild(Root, "manifest", true, out _));
            Assert.Equal("This name is reserved.", _repo.TryAddJsonFileWithContent("d|sub", "MANIFEST.json", "{}", out _));
            Assert.False(File.Exists(Path.Combine(_root, "shop", "bad.json")));

            // Marking without an id field or display names is accepted here and writes a manifest
            // row for each array.
            Assert.Null(_repo.TrySetArrayAsItemsMarked(J("data.json", "/list"), true, null, null));
            Assert.Null(_repo.TrySetArrayAsItemsMarked(J("sub/list.json", "/"), true, null, null));
            // Deleting a file also drops its manifest rows, leaving only the row for the other
            // file.
            Assert.Null(_repo.TryDeletePhysicalFile("f|data.json"));
            Assert.False(File.Exists(Path.Combine(_root, "shop", "data.json")));
            var rows = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(_root, "shop", "manifest.json")))["arraysTreatedAsItemLists"];
            Assert.Equal("sub/list.json", (string)Assert.Single(rows)["file"]);
            Assert.Null(Node("f|data.json"));
            // Folder and JSON node ids are refused by the delete.
            Assert.StartsWith("Only physical files", _repo.TryDeletePhysicalFile("d|sub"));
            // Deleting the same file a second time reports it missing.
            Assert.Equal("File not found.", _repo.TryDeletePhysicalFile("f|data.json"));
        }

        [Fact]
        public void RelatedMedia_ResolvesOnlyImageFilesInsideTheSourceFolder()
        {
            Write("pics/Logo.JPG", "jpg");
            Write("notes.txt", "text");
            // Lies in the root but outside the source folder.
            File.WriteAllText(Path.Combine(_root, "outside.png"), "png");

            // The path is trimmed, its leading slash is dropped and backslashes are accepted; the
            // MIME type follows the extension whatever its case, and the stem is the file name
            // without extension.
            Assert.True(_repo.TryGetRelatedMediaBytesForImport(" /pics\\Logo.JPG ", null, out var bytes, out var mime, out var stem, out var resolved));
            Assert.Equal(("jpg", "image/jpeg", "Logo"), (System.Text.Encoding.UTF8.GetString(bytes), mime, stem));
            Assert.Equal(Path.Combine(_root, "shop", "pics", "Logo.JPG"), resolved);
            // A relative path that leaves the source folder fails and sets the bytes to null.
            Assert.False(_repo.TryGetRelatedMediaBytesForImport("../outside.png", null, out bytes, out _, out _, out _));
            Assert.Null(bytes);
            // A non-image file is refused even inside the folder.
            Assert.False(_repo.TryGetRelatedMediaBytesForImport("notes.txt", null, out _, out _, out _, out _));
        }

        [Fact]
        public void FolderNames_AreSanitized_AndTraversalIsRefused()
        {
            // Names are trimmed, while a name with path characters, a blank name or a
            // 121-character name is rejected.
            Assert.True(CustomSourcesLayout.TrySanitizeFolderName("  ok  ", out var ok, out _));
            Assert.Equal("ok", ok);
            Assert.False(CustomSourcesLayout.TrySanitizeFolderName("../evil", out _, out var err));
            Assert.Equal("Folder name contains invalid characters.", err);
            Assert.False(CustomSourcesLayout.TrySanitizeFolderName(" ", out _, out _));
            Assert.False(CustomSourcesLayout.TrySanitizeFolderName(new string('a', 121), out _, out _));
            // The parent and current directory names are refused as subfolders.
            Assert.Throws<ArgumentException>(() => CustomSourcesLayout.GetSubfolderFullPath(".."));
            Assert.Throws<ArgumentException>(() => CustomSourcesLayout.GetSubfolderFullPath("."));

            // A source folder outside the root yields an empty tree and refuses edits, and no
            // folder is created.
            var evil = new CustomSourcesRepository { ConnectionString = "../evil" };
            Assert.Empty(evil.AllItems);
            Assert.Equal("Source folder is not available.", evil.TryAddChild(Root, "x", false, out _));
            Assert.False(Directory.Exists(Path.Combine(_temp, "evil")));

            // Child names with path separators are refused outright, while folder ids that point
            // outside fail the parent check.
            Assert.Equal("Name contains invalid characters.", _repo.TryAddChild(Root, "../x", false, out _));
            Assert.Equal("Name contains invalid characters.", _repo.TryAddChild(Root, "a\\b", true, out _));
            Assert.StartsWith("Items can only be added under", _repo.TryAddChild("d|../..", "x", false, out _));
            var outside = Path.Combine(_temp, "outside.json");
            File.WriteAllText(outside, "{}");
            // A file id that climbs out of the source folder is refused, and the file stays.
            Assert.Equal("Invalid path.", _repo.TryDeletePhysicalFile("f|../../outside.json"));
            Assert.True(File.Exists(outside));

            // A sibling source whose name starts with this one's is outside it too.
            var sibling = Path.Combine(_root, "shop2", "x.json");
            Directory.CreateDirectory(Path.GetDirectoryName(sibling));
            File.WriteAllText(sibling, "{}");
            // Comparing paths as plain string prefixes would place shop2 inside shop, so both the
            // delete and the add must be refused here.
            Assert.Equal("Invalid path.", _repo.TryDeletePhysicalFile("f|../shop2/x.json"));
            Assert.StartsWith("Items can only be added under", _repo.TryAddChild("d|../shop2", "x", false, out _));
            Assert.True(File.Exists(sibling));
        }

        [Fact]
        public void PointerToKeyHoldingTildeOne_ResolvesToItsOwnArray()
        {
            // "a~1b" is escaped to the segment "a~01b"; "a/b" to "a~1b". Each must reach its own array.
            Write("data.json", "{\"a~1b\":[{\"k1\":\"v\",\"name\":\"N\"}],\"a/b\":[{\"k2\":\"w\"}]}");
            // Pointer decoding must replace ~1 before ~0; the other order would turn this segment
            // into a/b and reach the wrong array.
            var tilde = Node(J("data.json", "/a~01b"));
            Assert.Equal("a~1b", tilde.Name);
            Assert.Equal(new[] { "k1", "name" }, _repo.GetCustomArrayAsItemsModeDetails(tilde.Id).CandidateFields);
            Assert.Equal(new[] { "k2" }, _repo.GetCustomArrayAsItemsModeDetails(J("data.json", "/a~1b")).CandidateFields);

            // With k1 as the id field, the element's public id becomes its k1 value, v.
            Assert.Null(_repo.TrySetArrayAsItemsMarked(tilde.Id, true, "k1", new[] { "name" }));
            var item = Node("v");
            // The item takes its name from the display field and stays under the array node.
            Assert.Equal(("N", tilde.Id), (item.Name, item.ParentId));
        }

        [Fact]
        public void IsoDateStrings_StayPlainText_InFieldsIdsAndDisplayNames()
        {
            // Date-like strings appear in a plain value, an id field and a display field.
            Write("events.json", "{\"when\":\"" + Iso + "\",\"list\":[{\"at\":\"" + Iso + "\",\"on\":\"" + Iso + "\",\"x\":1}]}");
            // By default Json.NET parses such strings into dates, which would change their text,
            // but the field must keep the exact original string.
            Assert.Equal(Iso, Fields(Node(J("events.json", "/when")))["value"]);

            // The optional last argument sets the item template name.
            Assert.Null(_repo.TrySetArrayAsItemsMarked(J("events.json", "/list"), true, "at", new[] { "on" }, "Event"));
            // The timestamp becomes the public id unchanged, so the node can be found by it.
            var item = Node(Iso);
            Assert.NotNull(item);
            Assert.Equal(Iso, item.Name);
            var f = Fields(item);
            Assert.Equal(Iso, f["__itemId"]);
            Assert.Equal(Iso, f["on"]);
        }
    }
}
