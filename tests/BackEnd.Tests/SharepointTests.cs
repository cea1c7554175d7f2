/*
 * Checks the parts of SharepointRepository that work without a database. These are: building the
 * site, web and list tree from hierarchy rows; reading list columns from compressed schema blobs;
 * inflating content-type blobs; parsing content-type XML and rows; finding where file content
 * starts; subtree statistics; and the key indexes over AllItems. Blobs come from Pack, which puts
 * a 14-byte header before deflated text. Rows come from AddRow, over the columns set up by
 * HierarchyTable. The statistics cache is static, so tests clear it through reflection and wait
 * for the background pass to add entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Sharepoint;
using Xunit;

namespace BackEnd.Tests
{
    // SQL Server cannot run here: these tests cover the repository's parts that need no server.
    // No connection string is ever set, since its setter reloads the tree from the database.
    public class SharepointTests : IDisposable
    {
        private readonly SharepointRepository _repo = new SharepointRepository { AllItems = new List<BaseModel>() };

        public void Dispose()
        {
            _repo.AllItems = null;
        }

        [Fact]
        public void HierarchyRowsBuildSiteWebListTreeWithDecodedColumnsAndStats()
        {
            var table = HierarchyTable();
            // Text before the first tag is passed over. An element without an ID gets N/A.
            var schema = Pack("15.0.0.4420 <FieldRef Name=\"Title\" ColName=\"nvarchar1\" ID=\"{f1}\"/><Field Name=\"Body\" ColName=\"ntext2\" Type=\"Note\"/>");
            AddRow(table, "SPACE-1", "web-1", null, "list-1", "Pages", schema, null);
            AddRow(table, "SPACE-1", "web-2", "web-1", "list-2", "Docs", null, null);
            AddRow(table, "SPACE-2", "web-3", null, "list-3", "Other", null, null);

            // The first site is SPACE-1, and its Id is lower-cased.
            var site = _repo.BuildHierarchy(table)[0];

            Assert.Equal("space-1", site.Id);
            // web-2 names web-1 as its parent web, yet it is listed as a direct child of the site
            // next to web-1.
            Assert.Equal(new[] { "web-1", "web-2" }, site.Children.Select(c => c.Id));
            var list = site.Children[0].Children.Single();
            Assert.Equal("web-1", list.ParentId);
            Assert.Equal(new[] { "Title:nvarchar1:{f1}", "Body:ntext2:N/A" }, list.Fields.Select(f => f.Name + ":" + f.FieldMapping + ":" + f.Id));
            // BuildHierarchy also fills AllItemsByKey with the nodes it builds.
            Assert.Same(list, _repo.AllItemsByKey["list-1"]);
            // Eight nodes: two sites, three webs and three lists.
            Assert.Equal(8, _repo.AllItems.Count);

            ClearStats();
            var stats = _repo.GetStatistics("space-1");
            // The site, two webs and two lists make 5 items, with depth 2 from the site down to a
            // list.
            Assert.Equal(5, stats.TotalItems);
            Assert.Equal(2, stats.MaxDepth);
            Assert.Equal(2, stats.ContentTypeCounts["List"]);
            // The background pass then counts the other site.
            Assert.True(SpinWait.SpinUntil(() => _repo.GetAllStatistics().ContainsKey("space-2"), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ListSchemaKeepsColumnsWithNamesAndFallsBackToContentTypesOrRegex()
        {
            var table = HierarchyTable();
            // XML path: name from Name, Ref or StaticName; ID or Id; entries without ColName dropped.
            AddRow(table, "s", "w", null, "xml", "A", Pack("<FieldRef Ref=\"R1\" ColName=\"c1\"/><Field StaticName=\"S2\" Id=\"i2\" ColName=\"c2\"/><Field Name=\"NoCol\"/>"),
                Pack("<ContentType Name=\"Item\"><FieldRefs><FieldRef ID=\"{x}\" Name=\"Unused\"/></FieldRefs></ContentType>"));
            // The schema gives nothing, so the content type's FieldRefs are used, without mapping.
            AddRow(table, "s", "w", null, "ct", "B", Pack("<Field Name=\"Title\"/>"),
                Pack("<ContentType Name=\"Item\"><FieldRefs><FieldRef ID=\"{a}\" Name=\"Title\"/><FieldRef ID=\"{b}\"/></FieldRefs></ContentType>"));
            // Malformed fragments go through the regex; reversed order only when Name-first found none.
            AddRow(table, "s", "w", null, "rx1", "C", Pack("<Field Name=\"Title\" ColName=\"nvarchar1\" ID=\"{t}\"/><Field ColName=\"int1\" Name=\"Count\"/><Field Name=\"Body\" ColName=\"ntext2\">"), null);
            // This fragment holds only a ColName-first element, so the reversed pattern is the one
            // that matches.
            AddRow(table, "s", "w", null, "rx2", "D", Pack("<Field ColName=\"int1\" Name=\"Count\">"), null);
            // A blob of header bytes only is ignored.
            AddRow(table, "s", "w", null, "hdr", "E", new byte[14], new byte[14]);

            _repo.BuildHierarchy(table);
            // Lists each list node's fields as Id|Name|FieldMapping.
            Func<string, string[]> fields = id => _repo.AllItemsByKey[id].Fields
                .Select(f => f.Id + "|" + f.Name + "|" + f.FieldMapping).ToArray();

            // The name comes from Ref or StaticName, the ID from ID or Id, and ColName becomes the
            // mapping. NoCol has no ColName and is dropped.
            Assert.Equal(new[] { "N/A|R1|c1", "i2|S2|c2" }, fields("xml"));
            // Content-type fields have no mapping, and a FieldRef without a Name gets N/A.
            Assert.Equal(new[] { "{a}|Title|", "{b}|N/A|" }, fields("ct"));
            // The regex path gives no IDs. Count is missing because the Name-first pattern already
            // found matches.
            Assert.Equal(new[] { "N/A|Title|nvarchar1", "N/A|Body|ntext2" }, fields("rx1"));
            Assert.Equal(new[] { "N/A|Count|int1" }, fields("rx2"));
            Assert.Empty(fields("hdr"));

            // A schema blob that does not inflate stops the whole build.
            var bad = HierarchyTable();
            // Thirty 0xFF bytes, so what follows the header is not valid deflate data either.
            AddRow(bad, "s2", "w2", null, "l2", "F", Enumerable.Repeat((byte)0xFF, 30).ToArray(), null);
            Assert.Throws<InvalidOperationException>(() => _repo.BuildHierarchy(bad));
        }

        [Fact]
        public void DecompressSkipsTheHeaderUnlessToldThereIsNone()
        {
            const string xml = "<ContentType Name=\"Überschrift – ü\"/>";
            // The first 14 bytes are skipped before inflating. The text is UTF-8, so the umlaut
            // and the dash come back intact.
            Assert.Equal(xml, _repo.DecompressContentType(Pack(xml)));
            Assert.Equal(xml, _repo.DecompressContentType(Deflate(xml), hasSPHeaders: false));

            // When the header is not skipped, inflating it fails, and the failure is wrapped with
            // the cause kept as the inner exception.
            var corrupt = Assert.Throws<InvalidOperationException>(() => _repo.DecompressContentType(Pack(xml), hasSPHeaders: false));
            Assert.NotNull(corrupt.InnerException);
            // Null input, and 13 bytes even with no header expected, are rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _repo.DecompressContentType(null));
            Assert.Throws<ArgumentException>(() => _repo.DecompressContentType(new byte[13], hasSPHeaders: false));
        }

        [Fact]
        public void ContentTypeXmlGivesFieldRefsOrAllFieldMappings()
        {
            const string xml = "<ContentType ID=\"0x0101\" Name=\"Doc\"><FieldRefs><FieldRef ID=\"{1}\" Name=\"Title\"/><FieldRef Name=\"NoId\"/><FieldRef ID=\"{3}\"/></FieldRefs></ContentType>"
                + "<Fields><Field ID=\"{4}\" StaticName=\"Body\" ColName=\"ntext2\"/><Field Id=\"{5}\" Ref=\"Lnk\" ColName=\"nvarchar3\"/></Fields>";

            // Only FieldRef elements are read. A missing ID or Name becomes N/A, FieldName copies
            // Name, and Language is EN.
            var refs = _repo.ExtractFieldsFromContentType(xml);
            Assert.Equal(new[] { "{1}|Title|Title|EN", "N/A|NoId|NoId|EN", "{3}|N/A|N/A|EN" },
                refs.Select(f => f.Id + "|" + f.Name + "|" + f.FieldName + "|" + f.Language));

            // The mapping form adds the Field elements that have a ColName, named from StaticName
            // or Ref, with the ID taken from ID or Id.
            var mappings = _repo.ExtractFieldMappingsFromContentType(xml);
            Assert.Equal(new[] { "{1}|Title|", "N/A|NoId|", "{3}|N/A|", "{4}|Body|ntext2", "{5}|Lnk|nvarchar3" },
                mappings.Select(f => f.Id + "|" + f.Name + "|" + f.FieldMapping));

            // Unclosed elements raise XmlException.
            Assert.Throws<XmlException>(() => _repo.ExtractFieldsFromContentType("<FieldRef Name=\"x\">"));
            Assert.Throws<XmlException>(() => _repo.ExtractFieldMappingsFromContentType("<Field Name=\"x\">"));
        }

        [Fact]
        public void ContentTypeRowsGroupByFormattedIdWithFieldChildren()
        {
            var guid = new Guid("1c2d3e4f-5a6b-7c8d-9e0f-a1b2c3d4e5f6");
            // A byte id built from a fixed prefix followed by a GUID's bytes. The expected key
            // further down shows how such ids are formatted.
            var articleId = new byte[] { 0x01, 0x01, 0x00 }.Concat(guid.ToByteArray()).ToArray();
            var table = new DataTable();
            foreach (var name in new[] { "ContentTypeId", "ContentTypeName", "FieldID", "FieldName", "FieldType" })
                table.Columns.Add(name, typeof(object));
            table.Rows.Add(articleId, "Article", "{f1}", "Title", "Text");
            table.Rows.Add(articleId, "Renamed", "{f2}", "Body", "Note");
            table.Rows.Add(articleId, "Article", DBNull.Value, "NoId", "Text");
            table.Rows.Add("0x0120ABC", "Folder", "{f3}", "Name", "Text");
            table.Rows.Add(new byte[] { 0x01, 0x00 }, "Short", "{f4}", "", "Text");
            table.Rows.Add(DBNull.Value, "Skipped", "{f5}", "Any", "Text");

            // Rows sharing an id group into one type. String ids are lower-cased, as 0x0120abc
            // shows.
            var byId = _repo.ParseContentTypes(table).ToDictionary(t => t.Id);

            var article = byId["0101" + guid.ToString()];
            Assert.Equal("Article", article.Name);
            // The type keeps its first row's name, so Renamed does not replace Article. The row
            // with no FieldID adds no child, and each child uses the Field template.
            Assert.Equal(new[] { "{f1}|Title|Field", "{f2}|Body|Field" }, article.Children.Select(c => c.Id + "|" + c.Name + "|" + c.TemplateName));
            Assert.Equal("Name", byId["0x0120abc"].Children.Single().Name);
            // A row with an empty field name still creates its type but adds no child. A row with
            // no id is skipped.
            Assert.Empty(byId["0100"].Children);
            Assert.DoesNotContain(byId.Values, t => t.Name == "Skipped");
            // Templates are kept across calls until a reload.
            Assert.Contains(_repo.ParseContentTypes(new DataTable()), t => t.Id == article.Id);
        }

        [Fact]
        public void FileContentStartsAfterTheFirstQualifyingMarker()
        {
            // Null, input without a qualifying marker, and input without any marker all give -1.
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(null));
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(new byte[] { 3, 3, 0, 0, 9, 1, 1, 1, 1 }));
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }));
            // The first marker is followed by 0x00 and does not qualify.
            Assert.Equal(13, SharepointRepository.FindContentStartPosition(new byte[] { 0, 0, 3, 3, 0, 0, 0, 7, 3, 3, 0, 0, 0x09, 1 }));
            // For .txt the general rule holds: a marker at 0 to 3 and a qualifying byte at 4, so
            // content starts at 5.
            Assert.Equal(5, SharepointRepository.FindContentStartPosition(new byte[] { 3, 3, 0, 0, 0x15, 1, 0, 0, 0, 0 }, ".txt"));
            // A marker needs two bytes after it.
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(new byte[] { 0, 0, 0, 0, 0, 0, 3, 3, 0, 0, 0x09 }));

            // With .png, matched regardless of case, a different byte after the marker qualifies
            // and content starts one byte later, at 6. The same bytes fail without the extension,
            // and the usual 0x09 byte fails with it.
            var png = new byte[] { 3, 3, 0, 0, (byte)'N', 0x05, 0, 0, 0, 0 };
            Assert.Equal(6, SharepointRepository.FindContentStartPosition(png, ".PNG"));
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(png));
            Assert.Equal(-1, SharepointRepository.FindContentStartPosition(new byte[] { 3, 3, 0, 0, 0x09, 1, 0, 0, 0, 0 }, ".png"));
        }

        [Fact]
        public void NodeStatisticsSumTheSubtreeAndCacheEveryVisitedNode()
        {
            // Root-X has a ParentId, so the background pass over root nodes counts only "idle".
            var root = new BaseModel { Id = "Root-X", ParentId = "outside", TemplateName = "Library" };
            var a = new BaseModel { Id = "a", ParentId = "Root-X", TemplateName = "Folder" };
            var a1 = new BaseModel { Id = "a1", ParentId = "a", Name = "Report.PDF", TemplateName = "Document" };
            var b = new BaseModel { Id = "b", ParentId = "Root-X", Name = "README", TemplateName = "File" };
            root.Children.AddRange(new[] { a, b });
            a.Children.Add(a1);
            _repo.AllItems = new List<BaseModel> { root, a, a1, b, new BaseModel { Id = "idle" } };
            ClearStats();

            // The lookup id is matched regardless of case.
            var stats = _repo.GetStatistics("ROOT-X");

            // The root has 2 direct children, 4 items counting itself, 3 descendants, and depth 2
            // down to a1.
            Assert.Equal(new[] { 2, 4, 3, 2 }, new[] { stats.DirectChildren, stats.TotalItems, stats.TotalDescendants, stats.MaxDepth });
            // Each node counts once under its TemplateName, the root included.
            Assert.Equal(new[] { "Document:1", "File:1", "Folder:1", "Library:1" },
                stats.ContentTypeCounts.Select(kv => kv.Key + ":" + kv.Value).OrderBy(k => k, StringComparer.Ordinal));
            // Only names with an extension count, lower-cased: Report.PDF gives .pdf, and README
            // gives nothing.
            Assert.Equal(".pdf", Assert.Single(stats.FileTypeCounts).Key);
            var cachedA = _repo.GetStatistics("a");
            // Computing the root's stats also stored a's entry: a and a1, with depth 1.
            Assert.Equal(new[] { 2, 1 }, new[] { cachedA.TotalItems, cachedA.MaxDepth });
            Assert.True(SpinWait.SpinUntil(() => _repo.GetAllStatistics().ContainsKey("idle"), TimeSpan.FromSeconds(10)));
            // Every node of the root's subtree, plus idle, is cached under its original casing.
            Assert.Equal(new[] { "Root-X", "a", "a1", "b", "idle" }, _repo.GetAllStatistics().Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Once anything is cached, unknown IDs (and the empty ID's fixed root) get empty stats.
            Assert.Equal(0, _repo.GetStatistics("zzz").TotalItems);
            Assert.Equal(0, _repo.GetStatistics("").TotalItems);
        }

        [Fact]
        public void InitAllItemsIndexesTrimmedLowerCaseKeysAndNamesAFailingItem()
        {
            // Keys and parent keys are trimmed and lower-cased, so the two spellings of parent-1
            // share one entry.
            var item = new BaseModel { Id = " Mixed-KEY ", ParentId = " Parent-1 " };
            _repo.AllItems = new List<BaseModel> { item, new BaseModel { Id = "other", ParentId = "PARENT-1" } };

            _repo.InitAllItems();

            Assert.Same(item, _repo.AllItemsByKey["mixed-key"]);
            Assert.Equal(new[] { "parent-1" }, _repo._allParentsByKey.Keys);

            _repo.AllItems.Add(new BaseModel { ParentId = "p" });
            // An item with a null Id makes indexing fail. The wrapping exception shows an empty ID
            // in its message and keeps the ArgumentNullException as its inner exception.
            var error = Assert.Throws<Exception>(() => _repo.InitAllItems());
            Assert.Equal("Error in initializing all items for ID: ", error.Message);
            Assert.IsType<ArgumentNullException>(error.InnerException);

            // A loaded tree that is empty is indexed as it is, with no new load from the database.
            _repo.AllItems = new List<BaseModel>();
            _repo.InitAllItems();
        }

        private static void ClearStats()
        {
            // The stats cache is private and static; only a database reload clears it otherwise.
            var field = typeof(SharepointRepository).GetField("_nodeStats", BindingFlags.NonPublic | BindingFlags.Static);
            ((IDictionary)field.GetValue(null)).Clear();
        }

        /// <summary>
        /// Raw deflate with no zlib header. The deflate stream is disposed before ToArray so that
        /// its final block is written.
        /// </summary>
        private static byte[] Deflate(string text)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    deflate.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        // A 14-byte header of 0xFF, which is not valid deflate data, then the deflated text.
        private static byte[] Pack(string text)
        {
            return Enumerable.Repeat((byte)0xFF, 14).Concat(Deflate(text)).ToArray();
        }

        /// <summary>
        /// The column set BuildHierarchy reads. Every column is typed object so byte arrays and
        /// DBNull both fit.
        /// </summary>
        private static DataTable HierarchyTable()
        {
            var table = new DataTable();
            foreach (var name in new[] { "SiteID", "SiteURL", "WebID", "WebURL", "ParentWebId", "ListID", "ListName", "ItemID", "ItemTitle", "ContentTypes", "Fields" })
                table.Columns.Add(name, typeof(object));
            return table;
        }

        // Rows without an item: an item row would load its fields from the database.
        private static void AddRow(DataTable table, string site, string web, string parentWeb, string list, string listName, byte[] fields, byte[] contentTypes)
        {
            // Site and web URLs are fixed, and the item columns are DBNull. A null parent web,
            // schema or content-type blob becomes DBNull as well.
            table.Rows.Add(site, "/", web, "/" + web, (object)parentWeb ?? DBNull.Value, list, listName,
                DBNull.Value, DBNull.Value, (object)contentTypes ?? DBNull.Value, (object)fields ?? DBNull.Value);
        }
    }
}
