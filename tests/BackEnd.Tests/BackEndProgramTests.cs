using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ChameleonRenderer.Data;
using ChameleonRenderer.Models;
using ChameleonRenderer.Repositories;
using ChameleonRenderer.Services;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon.Wordpress;
using Syridor.Odata.Importers;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The back end's own Program on a fresh SQLite file, beside the stand-in Lanverel site.</summary>
    public sealed class BackEndFixture : IAsyncLifetime
    {
        /// <summary>
        /// Ids of the two source connections configured in InitializeAsync; tests pass them as
        /// connectionId to reach the custom-source folder or the WordPress source.
        /// </summary>
        public const int CustomSource = 1, WordpressSource = 2;
        /// <summary>
        /// A fresh Guid in each name gives every fixture its own database file and source folder
        /// under the temp path.
        /// </summary>
        private readonly string _dbFile = Path.Combine(Path.GetTempPath(), "chameleon-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly string _sourcesRoot = Path.Combine(Path.GetTempPath(), "chameleon-sources-" + Guid.NewGuid().ToString("N"));

        public LanverelSiteFixture Site { get; } = new LanverelSiteFixture();
        public WebApplicationFactory<Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            await Site.InitializeAsync();
            // These settings override the app's configuration. Source 0 is the custom source, with
            // connection string shop, the subfolder WriteSource writes into. Source 1 is
            // WordPress, whose connection string is read from WORDPRESS_TEST_CONNECTION and is
            // null when that variable is unset.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("ConnectionStrings:Chameleon", "Data Source=" + _dbFile)
                .UseSetting("CustomSourcesRoot", _sourcesRoot)
                .UseSetting("SourceConnections:0:Id", CustomSource.ToString())
                .UseSetting("SourceConnections:0:PlatformType", "CustomSources")
                .UseSetting("SourceConnections:0:ConnectionString", "shop")
                .UseSetting("SourceConnections:1:Id", WordpressSource.ToString())
                .UseSetting("SourceConnections:1:PlatformType", "WordPress")
                .UseSetting("SourceConnections:1:ConnectionString", Environment.GetEnvironmentVariable("WORDPRESS_TEST_CONNECTION")));
            Client = Factory.CreateClient();
        }

        public async Task DisposeAsync()
        {
            Client.Dispose();
            await Factory.DisposeAsync();
            await Site.DisposeAsync();
            // Microsoft.Data.Sqlite keeps pooled connections open, which holds the database file,
            // so the pools are cleared before File.Delete.
            SqliteConnection.ClearAllPools();
            File.Delete(_dbFile);
            if (Directory.Exists(_sourcesRoot))
                Directory.Delete(_sourcesRoot, true);
        }

        /// <summary>Writes a file into the custom source folder "shop".</summary>
        public void WriteSource(string relativePath, string text)
        {
            // Files land under the shop subfolder, the connection string given to source 1.
            // Missing folders are created and an existing file is overwritten.
            var path = Path.Combine(_sourcesRoot, "shop", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }

    public class BackEndProgramTests : IClassFixture<BackEndFixture>
    {
        private const string Api = "api/LanverelConnectivity/";
        private const string Main = LanverelSiteFixture.MainSite;
        private const string PressReleaseType = "Telerik.Lanverel.DynamicTypes.Model.PressReleases.PressRelease";
        private readonly BackEndFixture _fx;

        public BackEndProgramTests(BackEndFixture fx) => _fx = fx;

        /// <summary>
        /// Sends a GET when body is null and otherwise POSTs body as JSON, so an empty anonymous
        /// object posts {}. An empty reply comes back as a null token rather than a parse error.
        /// </summary>
        private async Task<(HttpStatusCode status, JToken body)> Call(string path, object body = null)
        {
            var response = body == null
                ? await _fx.Client.GetAsync(path)
                : await _fx.Client.PostAsync(path, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        private async Task<JToken> Ok(string path, object body = null)
        {
            var (status, json) = await Call(path, body);
            Assert.True(status == HttpStatusCode.OK, path + " " + status + " " + json);
            return json;
        }

        /// <summary>Stores a connection through the API and returns its id.</summary>
        private async Task<int> AddConnection(string key = LanverelSiteFixture.Key, string url = null)
        {
            var name = "Site " + Guid.NewGuid().ToString("N");
            await Ok(Api + "UpdateConnectionString", new { name, url = url ?? _fx.Site.Url, accessKey = key });
            var list = await Ok(Api + "GetAvailableConnectionStrings");
            return (int)list.Single(c => (string)c["name"] == name)["id"];
        }

        /// <summary>
        /// Saves a press-release template for the main site, filed under the given source
        /// connection and pointing at the target connection, and returns its id.
        /// </summary>
        private async Task<int> SaveTemplate(int sourceConnectionId, int target)
        {
            var saved = await Ok(Api + "SaveImportMappingTemplate",
                new { connectionId = sourceConnectionId, name = "Press releases", targetServerConnectionId = target, siteId = Main, typeId = PressReleaseType });
            return (int)saved["id"];
        }

        [Fact]
        public async Task B1_TestConnectionReportsSuccessARefusedKeyAndMissingInput()
        {
            Assert.True((bool)(await Ok(Api + "TestConnection", new { url = _fx.Site.Url, accessKey = LanverelSiteFixture.Key }))["success"]);
            var refused = await Ok(Api + "TestConnection", new { url = _fx.Site.Url, accessKey = "wrong" });
            Assert.False((bool)refused["success"]);
            Assert.Contains("401", (string)refused["message"]);
            Assert.Equal("URL and access key are required.", (string)(await Ok(Api + "TestConnection", new { url = _fx.Site.Url }))["message"]);
        }

        [Fact]
        public async Task B2_ConnectionsAreAddedUpdatedListedWithTheirOnlineStateAndDeleted()
        {
            int live = await AddConnection();
            int dead = await AddConnection(url: "127.0.0.1:9");
            // Passing an id updates rather than adds. This update sends no access key, yet the
            // listing below still expects the row online and named Renamed.
            var renamed = await Ok(Api + "UpdateConnectionString", new { id = live, name = "Renamed", url = _fx.Site.Url });
            Assert.NotNull((DateTime?)renamed["configDate"]);

            var list = await Ok(Api + "GetAvailableConnectionStrings");
            var liveRow = list.Single(c => (int)c["id"] == live);
            Assert.Equal("Renamed", (string)liveRow["name"]);
            Assert.Equal(_fx.Site.Url + "/", (string)liveRow["url"]);
            Assert.False((bool)liveRow["isOffline"]);
            // The listing leaves out the access key but carries the raw site reply, which names
            // Main site.
            Assert.Null(liveRow["accessKey"]);
            Assert.Contains("Main site", (string)liveRow["rawSiteResponse"]);
            var deadRow = list.Single(c => (int)c["id"] == dead);
            Assert.Equal("https://127.0.0.1:9/", (string)deadRow["url"]);
            Assert.True((bool)deadRow["isOffline"]);

            Assert.True((bool)(await Ok(Api + "InvalidateConnectionCaches", new { connectionId = live }))["success"]);
            // An unknown id gives 404, and a body without connectionId (Call posts {}) gives 400.
            Assert.Equal(HttpStatusCode.NotFound, (await Call(Api + "InvalidateConnectionCaches", new { connectionId = 99999 })).status);
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "InvalidateConnectionCaches", new { })).status);

            Assert.True((bool)(await Ok(Api + "DeleteConnectionString", new { id = dead }))["success"]);
            // Deleting an id that is already gone still answers 200, with success false.
            Assert.False((bool)(await Ok(Api + "DeleteConnectionString", new { id = dead }))["success"]);
            Assert.DoesNotContain(await Ok(Api + "GetAvailableConnectionStrings"), c => (int)c["id"] == dead);
        }

        [Fact]
        public async Task B3_EnsureInitializedReadsTheSchemaOnceAndLogsIt()
        {
            int id = await AddConnection();
            var init = await Ok(Api + "EnsureInitialized?connectionId=" + id);
            Assert.Equal(new[] { 2, 3, 3 }, new[] { (int)init["sitesCount"], (int)init["modulesCount"], (int)init["contentTypesCount"] });
            var log = await Ok(Api + "GetSchemaLogInfo");
            Assert.Equal((string)init["schemaLogFile"], (string)log["logFile"]);
            Assert.Contains("ensure-initialized connectionId=" + id, File.ReadAllText((string)log["logFile"]));

            var refused = await Call(Api + "EnsureInitialized?connectionId=" + await AddConnection("wrong"));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.status);
            Assert.Contains("401", (string)refused.body["message"]);
            Assert.Equal("Connection not found", (string)(await Call(Api + "EnsureInitialized?connectionId=99999")).body["message"]);
        }

        [Fact]
        public async Task B4_NodesGoFromSitesToModulesToProviders()
        {
            int id = await AddConnection();
            // Without parentId the nodes are the sites. A site id as parentId gives module nodes
            // with ids of the form module:<name>:<index>, and such an id as parentId gives that
            // module's providers.
            var sites = await Ok(Api + "GetNodes?connectionId=" + id);
            Assert.Equal(new[] { "Main site", "Partner site" }, sites.Select(s => (string)s["name"]));
            Assert.Equal(new[] { "Main site", "Partner site" }, (await Ok(Api + "GetSites?connectionId=" + id))["sites"].Select(s => (string)s["name"]));

            var partnerModules = await Ok(Api + "GetNodes?connectionId=" + id + "&parentId=" + LanverelSiteFixture.PartnerSite);
            Assert.Equal(new[] { "module:Blogs:3", "module:Libraries:4" }, partnerModules.Select(m => (string)m["id"]));
            var providers = await Ok(Api + "GetNodes?connectionId=" + id + "&parentId=module:Blogs:3");
            Assert.Equal("PartnerBlogsProvider", (string)providers.Single()["providerName"]);
            // An index that belongs to another module gives no providers.
            Assert.Empty(await Ok(Api + "GetNodes?connectionId=" + id + "&parentId=module:Blogs:4"));
        }

        [Fact]
        public async Task B5_ModulesContentTypesAndFieldsAreReadAndCached()
        {
            int id = await AddConnection();
            // The images data source answers under cacheKey images. Across all modules there are
            // three content types, the same count EnsureInitialized reports in B3.
            var images = await Ok(Api + "GetModuleContentTypes?connectionId=" + id + "&dataSourceName=images&moduleTitle=Libraries");
            Assert.Equal("images", (string)images["cacheKey"]);
            Assert.Equal("Telerik.Lanverel.Libraries.Model.Image", (string)images["value"].Single()["fullTypeName"]);
            Assert.Equal(3, (await Ok(Api + "GetAllContentTypes?connectionId=" + id))["value"].Count());

            var withFields = (await Ok(Api + "GetContentTypesWithFields?connectionId=" + id + "&nodeId=module:PressReleases:2"))["value"].Single();
            // The press-release fields come in the order Title, Summary, Image; the cache-based
            // type details checked further down add UrlName after them.
            Assert.Equal(new[] { "Title", "Summary", "Image" }, withFields["fields"].Select(f => (string)f["Name"]));

            // The result arrives as a JSON string and is parsed again here. Positions 0 to 3 in
            // this list match the moduleIndex values asserted later: Blogs 0, Libraries 1,
            // PressReleases 2.
            var modules = JObject.Parse((string)(await Ok(Api + "GetSiteModules?connectionId=" + id + "&siteId=" + Main))["result"]);
            Assert.Equal(new[] { "Blogs", "Libraries", "PressReleases", "Pages" }, modules["DataSources"].Select(d => (string)d["Name"]));

            // A module-builder module comes from Lanverel; a built-in one from the cache.
            var press = await Ok(Api + "GetSiteModuleDetails?connectionId=" + id + "&type=Press%20Releases");
            Assert.Equal(PressReleaseType, (string)press["result"]["contentTypes"]["items"].Single()["contentTypeName"]);
            var blogs = (await Ok(Api + "GetSiteModuleDetails?connectionId=" + id + "&type=Blogs&dataSourceName=blogs"))["result"];
            Assert.Equal("9ef8aebe-f7da-44b8-bb4e-8fba9c2a81b7", (string)blogs["moduleDetails"]["Items"].Single()["ModuleId"]);
            Assert.Equal("Telerik.Lanverel.Blogs.Model.BlogPost", (string)blogs["contentTypes"]["Items"].Single()["ContentTypeName"]);

            var details = await Ok(Api + "GetTypeDetails?connectionId=" + id + "&typeId=Telerik.Lanverel.Blogs.Model.BlogPost&dataSourceName=blogs");
            Assert.Equal(new[] { "Title", "Content", "PublicationDate", "UrlName" }, details["result"]["typeDetails"]["fields"].Select(f => (string)f["name"]));
        }

        [Fact]
        public async Task B6_ExportToExcelWritesSitesAndEveryFieldOfEveryType()
        {
            int id = await AddConnection();
            var response = await _fx.Client.PostAsync(Api + "ExportToExcel", new StringContent("{\"connectionId\":" + id + "}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var book = new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
            Assert.Equal(2, book.Worksheet("Overview").Cell("B2").GetValue<int>());
            Assert.Equal("Partner site", book.Worksheet("Sites").Cell("A3").GetString());
            // Row 1 of Content Types is skipped as a header. Each remaining row is read as its
            // first three cells joined by slashes, giving eight rows, one of them Press
            // release/Image/RelatedMedia.
            var rows = book.Worksheet("Content Types").RowsUsed().Skip(1).Select(r => r.Cell(1).GetString() + "/" + r.Cell(2).GetString() + "/" + r.Cell(3).GetString()).ToList();
            Assert.Equal(8, rows.Count);
            Assert.Contains("Press release/Image/RelatedMedia", rows);

            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "ExportToExcel", new { connectionId = 0 })).status);
        }

        [Fact]
        public async Task B7_ParentItemsAndLibraryProvidersAreListedPerSite()
        {
            int id = await AddConnection();
            // With no entitySet, GetParentList gives the main site's one blog, News; GetBlogs with
            // the partner site and its provider gives Partner news.
            var blogs = await Ok(Api + "GetParentList?connectionId=" + id + "&siteId=" + Main);
            Assert.Equal("News", (string)blogs["value"].Single()["title"]);
            var partner = await Ok(Api + "GetBlogs?connectionId=" + id + "&siteId=" + LanverelSiteFixture.PartnerSite + "&providerName=PartnerBlogsProvider");
            Assert.Equal("Partner news", (string)partner["value"].Single()["title"]);
            // entitySet picks another set. albums lists Imported images, an unknown set gives an
            // empty list with 200, and a set containing a slash gives 400.
            Assert.Equal("Imported images", (string)(await Ok(Api + "GetParentList?connectionId=" + id + "&siteId=" + Main + "&entitySet=albums"))["value"].Single()["title"]);
            Assert.Empty((await Ok(Api + "GetParentList?connectionId=" + id + "&siteId=" + Main + "&entitySet=missing"))["value"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "GetParentList?connectionId=" + id + "&siteId=" + Main + "&entitySet=a/b")).status);

            var library = (await Ok(Api + "GetLibraryProviderSources?connectionId=" + id + "&siteId=" + Main))["value"].Single();
            Assert.Equal(new[] { "LibrariesProvider", "images", "albums" },
                new[] { (string)library["providerName"], (string)library["libraryMediaKind"], (string)library["publishingMode"] });
        }

        [Fact]
        public async Task B8_MappingsAndTemplatesAreSavedListedEditedAndDeleted()
        {
            int target = await AddConnection();
            // The source id is only a number that the template and mapping are filed under.
            // Deriving it from the fresh target id keeps earlier tests' rows out of the lists read
            // here.
            int source = 100 + target;
            int templateId = await SaveTemplate(source, target);
            Assert.Equal(templateId, (int)(await Ok(Api + "GetImportMappingTemplates?connectionId=" + source))["value"].Single()["id"]);
            var templateEdit = await Ok(Api + "GetImportMappingTemplateForEdit?templateId=" + templateId);
            // moduleIndex 2 is PressReleases' position in the main site's DataSources, and Image
            // is the third press-release field.
            Assert.Equal(2, (int)templateEdit["moduleIndex"]);
            Assert.Equal("Image", (string)templateEdit["typeDetails"]["result"]["typeDetails"]["fields"][2]["name"]);

            var mapping = new { connectionId = source, name = "Posts", nodeId = "node-1", targetServerConnectionId = target, siteId = Main, typeId = "Telerik.Lanverel.Blogs.Model.BlogPost" };
            Assert.True((bool)(await Ok(Api + "SaveMapping", new { mapping }))["saved"]);
            var saved = (await Ok(Api + "GetMappings?connectionId=" + source + "&nodeId=node-1"))["value"].Single();
            var edit = await Ok(Api + "GetImportMappingForEdit?mappingId=" + (int)saved["id"] + "&sourceConnectionId=" + source);
            // The BlogPost mapping edits with moduleIndex 0, Blogs' position, and its module
            // details name Blogs.
            Assert.Equal(0, (int)edit["moduleIndex"]);
            Assert.Equal("Blogs", (string)edit["siteModule"]["result"]["moduleDetails"]["Items"].Single()["ContentTypeName"]);
            // Asking with a sourceConnectionId other than the mapping's own gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "GetImportMappingForEdit?mappingId=" + (int)saved["id"] + "&sourceConnectionId=" + (source + 1))).status);

            await Ok(Api + "DeleteMapping?mappingId=" + (int)saved["id"]);
            Assert.Empty((await Ok(Api + "GetMappings?connectionId=" + source))["value"]);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(Api + "GetImportMappingForEdit?mappingId=" + (int)saved["id"])).status);
        }

        [Fact]
        public async Task B10_SnapshotReportsRunningImportsRecoversStaleOnesAndGivesMappingStatuses()
        {
            int running, stale;
            // Two runs are written straight into the database through a scope of the back end's
            // services. Mapping 41's run reported just now, at 3 of 10 items; mapping 42's run is
            // still flagged running but last reported 30 minutes ago.
            using (var scope = _fx.Factory.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                var now = DateTime.UtcNow;
                var live = new ImportRun { MappingId = 41, Name = "Live", StartedOn = now, LastReportedOn = now, IsRunning = true, ProcessedItems = 3, TotalItems = 10 };
                var old = new ImportRun { MappingId = 42, Name = "Old", StartedOn = now.AddHours(-1), LastReportedOn = now.AddMinutes(-30), IsRunning = true };
                db.ImportRuns.AddRange(live, old);
                await db.SaveChangesAsync();
                (running, stale) = (live.Id, old.Id);
            }

            // The id list carries a space, the non-number x and 0, yet the statuses come back
            // keyed 41, 42 and 43 only, in that order.
            var snapshot = await Ok("api/Operations/GetSnapshot?mappingIds=41, x,42,0,43");
            // Only the fresh run counts as running, shown as import-run:<id> with current 3 and
            // total 10, next to an import-mapping:41 operation.
            Assert.Equal(running, (int)snapshot["runningImports"].Single()["id"]);
            var op = snapshot["operations"].Single(o => (string)o["id"] == "import-run:" + running);
            Assert.Equal(new[] { 3, 10 }, new[] { (int)op["current"], (int)op["total"] });
            Assert.Contains(snapshot["operations"], o => (string)o["id"] == "import-mapping:41");
            Assert.Equal(new[] { "41", "42", "43" }, ((JObject)snapshot["mappingStatuses"]).Properties().Select(p => p.Name));
            Assert.True((bool)snapshot["mappingStatuses"]["41"]["isRunning"]);
            // Mapping 42 reports not running while its last run is still the stale one; mapping
            // 43, with no run at all, has a null lastRunId.
            Assert.False((bool)snapshot["mappingStatuses"]["42"]["isRunning"]);
            Assert.Equal(stale, (int)snapshot["mappingStatuses"]["42"]["lastRunId"]);
            Assert.Null((int?)snapshot["mappingStatuses"]["43"]["lastRunId"]);
        }

        [Theory]
        [InlineData("7250d261-9b73-4ed7-8cdf-206b7262c840", null, PressReleaseType, null, 1)] // the saved module id comes first
        [InlineData(null, "images", PressReleaseType, null, 1)] // then the saved OData data source
        [InlineData(null, null, PressReleaseType, null, 2)] // then a segment of the full type name
        [InlineData(null, null, "19926c23-4fc2-4a73-abe5-48d408705005", "images", 1)] // a library media kind
        [InlineData(null, null, "ab6ed6c7-baf7-40e2-813a-a85ead3d6f75", null, 2)] // only the assessment cache knows this type id
        public async Task ImportEditMatchesTheSavedMappingToItsModule(string moduleId, string odata, string typeId, string kind, int index)
        {
            int target = await AddConnection();
            var mapping = new { connectionId = 7, name = "Plan", nodeId = "n", targetServerConnectionId = target, siteId = Main, moduleId, oData = odata, typeId, libraryMediaKind = kind };
            await Ok(Api + "SaveMapping", new { mapping });
            // Every case files its mapping under source connection 7, so earlier cases' mappings
            // are listed too, and the last one is taken as the one just saved.
            int id = (int)(await Ok(Api + "GetMappings?connectionId=7"))["value"].Last()["id"];
            var edit = await Ok(Api + "GetImportMappingForEdit?mappingId=" + id);
            // In the order B5 shows, 1 is Libraries and 2 is PressReleases. Whatever the match,
            // the type details must include Title.
            Assert.Equal(index, (int)edit["moduleIndex"]);
            Assert.Contains(edit["typeDetails"]["result"]["typeDetails"]["fields"], f => (string)f["name"] == "Title");
        }

        [Fact]
        public async Task ImportEditRefusesAMappingThatMatchesNoModule()
        {
            int target = await AddConnection();
            var mapping = new { connectionId = 8, name = "Plan", nodeId = "n", targetServerConnectionId = target, siteId = Main, typeId = "Some.Unknown.Kind" };
            await Ok(Api + "SaveMapping", new { mapping });
            int id = (int)(await Ok(Api + "GetMappings?connectionId=8"))["value"].Last()["id"];
            var (status, body) = await Call(Api + "GetImportMappingForEdit?mappingId=" + id);
            // A type id that matches no module makes the edit fail with 400, and the snapshot then
            // shows a Failed mapping-edit:<id> operation.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("Could not match", (string)body["message"]);
            Assert.Equal("Failed", (string)(await Ok("api/Operations/GetSnapshot"))["operations"].Single(o => (string)o["id"] == "mapping-edit:" + id)["status"]);
        }

        [Fact]
        public async Task TypeDetailsFromTheCacheMatchTheRemoteFieldsAndAnUnknownTypeHasOnlyTheUrlName()
        {
            int id = await AddConnection();
            string Names(JToken details) => string.Join(",", details["result"]["typeDetails"]["fields"].Select(f => (string)f["name"]));
            var cached = await Ok(Api + "GetTypeDetails?connectionId=" + id + "&typeId=" + PressReleaseType);
            // forceApi with explicit module and type ids asks for the fields by id, and that list
            // must equal the cached one.
            var byIds = await Ok(Api + "GetTypeDetails?connectionId=" + id + "&forceApi=true&moduleId=c033a7b2-d9eb-44ac-a3a4-1e58fb3e7674&typeId=ab6ed6c7-baf7-40e2-813a-a85ead3d6f75");
            // Both give the three press-release fields from B5 plus UrlName, while a type nobody
            // knows still yields UrlName alone.
            Assert.Equal("Title,Summary,Image,UrlName", Names(cached));
            Assert.Equal(Names(cached), Names(byIds));
            Assert.Equal("UrlName", Names(await Ok(Api + "GetTypeDetails?connectionId=" + id + "&typeId=Telerik.Lanverel.Unknown.Model.Thing")));
        }

        [Fact]
        public async Task ATemplatePlanNeedsTemplatesOfItsOwnSourceConnection()
        {
            int target = await AddConnection();
            // As in B8, a source id derived from the fresh target id holds only this test's
            // template.
            int source = 200 + target;
            int templateId = await SaveTemplate(source, target);
            var mapping = new { connectionId = source, name = "By type", nodeId = "root" };
            // Three requests are refused with 400. The first assigns this template to a plan of
            // source + 1, the second sends an empty templateAssignments object, and the third has
            // no name.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "SaveMapping", new { mapping = new { connectionId = source + 1, name = "By type", nodeId = "root" }, templateAssignments = new { Article = templateId } })).status);
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "SaveMapping", new { mapping, templateAssignments = new { } })).status);
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "SaveMapping", new { mapping = new { connectionId = source, nodeId = "root" } })).status);
            await Ok(Api + "SaveMapping", new { mapping, templateAssignments = new { Article = templateId } });

            int id = (int)(await Ok(Api + "GetMappings?connectionId=" + source))["value"].Single()["id"];
            var edit = await Ok(Api + "GetImportMappingForEdit?mappingId=" + id);
            // The plan edits as a template plan, lists its source's single template and keeps the
            // assignments as JSON text mapping Article to the template id.
            Assert.True((bool)edit["isTemplatePlan"]);
            Assert.Equal(templateId, (int)edit["templates"].Single()["id"]);
            Assert.Equal("{\"Article\":" + templateId + "}", (string)edit["mapping"]["templateAssignmentsJSON"]);
            // A template request with only a connection id gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Api + "SaveImportMappingTemplate", new { connectionId = source })).status);
        }

        /// <summary>
        /// Renders the reply as sourceType:count pairs joined by spaces in reply order, so the
        /// assertions check the order as well.
        /// </summary>
        private static string SourceTypes(JToken reply) =>
            string.Join(" ", reply["value"].Select(t => (string)t["sourceType"] + ":" + (int)t["count"]));

        [Fact]
        public async Task B9_DistinctSourceTypesOfACustomFolderAreCountedForImmediateChildrenOrAllDescendants()
        {
            _fx.WriteSource("b9/news/first.json", "{\"headline\":\"N\",\"tags\":[\"x\",\"y\"]}");
            _fx.WriteSource("b9/articles.json", "[{\"title\":\"A\"},{\"title\":\"B\"}]");
            var path = Api + "GetDistinctImportSourceTypes?connectionId=" + BackEndFixture.CustomSource + "&nodeId=d|b9&childrenSelection=";
            // Immediate counts only b9's direct children, the news folder and articles.json,
            // because first.json sits one level deeper. All walks every descendant and adds the
            // JSON structures inside the files.
            Assert.Equal("Folder:1 JsonFile:1", SourceTypes(await Ok(path + "Immediate")));
            Assert.Equal("Folder:1 JsonArray:2 JsonFile:2 JsonItem:5 JsonObject:2", SourceTypes(await Ok(path + "All")));
        }

        [Fact]
        public async Task B9_DistinctSourceTypesOfAWordpressSourceAreItsPostTypes()
        {
            // The three Post calls use the types post, post and page, against the source built
            // from WORDPRESS_TEST_CONNECTION.
            using (var wordpress = new WordpressTests("wp_"))
            {
                wordpress.Post(1, "post", "publish", "One");
                wordpress.Post(2, "post", "draft", "Two");
                wordpress.Post(3, "page", "publish", "About");
                var path = Api + "GetDistinctImportSourceTypes?connectionId=" + BackEndFixture.WordpressSource + "&nodeId=" + WordpressRepository.RootId;
                Assert.Equal("page:1 post:1", SourceTypes(await Ok(path)));
                Assert.Equal("page:2 post:3", SourceTypes(await Ok(path + "&childrenSelection=Deep")));
            }
        }

        [Fact]
        public async Task B11_RelatedImagesAreUploadedOnceReusedFromTheSavedMappingAndSkippedWhenMissingOrOfUnknownType()
        {
            // The image file holds the nine characters of png bytes, so the upload check expects
            // TotalSize 9; gone.png is named by the article but never written.
            _fx.WriteSource("b11/pics/hero.png", "png bytes");
            _fx.WriteSource("b11/articles.json", "[{\"title\":\"A\",\"image\":\"b11/pics/hero.png\",\"photo\":\"b11/pics/gone.png\"}]");
            // The manifest marks the root of articles.json as a list of items with template
            // Article, and the test reads back exactly one Article item.
            _fx.WriteSource("manifest.json", "{\"arraysTreatedAsItemLists\":[{\"file\":\"b11/articles.json\",\"pointer\":\"/\",\"templateName\":\"Article\"}]}");
            using var scope = _fx.Factory.Services.CreateScope();
            var connections = scope.ServiceProvider.GetRequiredService<IConnectionRepository>();
            var repo = await connections.GetRepositoryFromConnection(await connections.GetConnectionById(BackEndFixture.CustomSource));
            var item = repo.AllItems.Single(i => i.TemplateName == "Article");
            repo.LoadItemFields(item);
            var service = scope.ServiceProvider.GetRequiredService<RelatedMediaImportService>();
            var importer = new BaseODataImporter(_fx.Site.Url + "/", LanverelSiteFixture.Key);
            var mapping = new ChameleonMapping { SiteId = Main, ProviderName = "LibrariesProvider" };
            // Three field mappings. image goes into Hero under a parent album, photo goes into
            // Photo although its file is missing, and image goes again into Odd with the unknown
            // target type Mystery.
            var fields = JArray.FromObject(new object[]
            {
                new { Source = "image", Target = "Hero", TargetTypeName = "Image", libraryParentAlbumId = LanverelSiteFixture.Album },
                new { Source = "photo", Target = "Photo", TargetTypeName = "Image" },
                new { Source = "image", Target = "Odd", TargetTypeName = "Mystery" }
            });
            const int mappingId = 11;

            // Each pass uses a new, empty ConcurrentDictionary, so reuse on the second pass has to
            // come from the media mapping saved in the database.
            async Task<(List<RelatedImageBinding> bindings, string[] steps)> Apply()
            {
                var bindings = new List<RelatedImageBinding>();
                var trace = new ImportItemTrace();
                await service.ApplyRelatedImageFieldsAsync(fields, "CustomSources", mapping, repo, importer, item, mappingId,
                    new ConcurrentDictionary<string, Guid>(), bindings, trace);
                return (bindings, trace.Steps.Select(s => s.Message).ToArray());
            }

            var first = await Apply();
            var id = first.bindings.Single().ImageId;
            Assert.Equal("Hero", first.bindings[0].TargetFieldName);
            // Only two steps are traced: Hero uploads and Photo is skipped. Odd, with type
            // Mystery, leaves no step and no binding.
            Assert.Equal(new[] { "Hero: uploaded image → " + id, "Photo: skipped — could not resolve media bytes from source" }, first.steps);
            var uploaded = (JObject)importer.GetItem("images", id, Guid.Parse(Main), "LibrariesProvider", "", "$select=Title,ParentId,MimeType,TotalSize");
            Assert.Equal(("hero", LanverelSiteFixture.Album, "image/png", 9),
                ((string)uploaded["Title"], (Guid)uploaded["ParentId"], (string)uploaded["MimeType"], (int)uploaded["TotalSize"]));

            var second = await Apply();
            Assert.Equal(id, second.bindings.Single().ImageId);
            Assert.Equal("Hero: reused from saved media mapping → " + id, second.steps[0]);
            // After both passes, mapping 11 still has a single saved media mapping.
            Assert.Single(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().ImportMediaMappings.Where(m => m.MappingId == mappingId));
        }

        [Theory]
        [InlineData("GetDistinctImportSourceTypes?nodeId=x", HttpStatusCode.BadRequest)]
        [InlineData("GetDistinctImportSourceTypes?connectionId=99999&nodeId=x", HttpStatusCode.NotFound)]
        [InlineData("EnsureInitialized", HttpStatusCode.BadRequest)]
        [InlineData("GetNodes", HttpStatusCode.BadRequest)]
        [InlineData("GetSites", HttpStatusCode.BadRequest)]
        [InlineData("GetModuleContentTypes?dataSourceName=blogs", HttpStatusCode.BadRequest)]
        [InlineData("GetContentTypesWithFields?nodeId=module:Blogs:0", HttpStatusCode.BadRequest)]
        [InlineData("GetSiteModuleDetails", HttpStatusCode.BadRequest)]
        [InlineData("GetImportMappingTemplates", HttpStatusCode.BadRequest)]
        [InlineData("GetSites?connectionId=99999", HttpStatusCode.NotFound)]
        [InlineData("GetModuleContentTypes?connectionId=99999&dataSourceName=blogs", HttpStatusCode.NotFound)]
        [InlineData("GetSiteModuleDetails?connectionId=99999", HttpStatusCode.NotFound)]
        [InlineData("GetParentList?connectionId=99999&siteId=" + Main, HttpStatusCode.NotFound)]
        [InlineData("GetLibraryProviderSources?connectionId=99999&siteId=" + Main, HttpStatusCode.NotFound)]
        [InlineData("GetSiteModules?connectionId=99999&siteId=" + Main, HttpStatusCode.NotFound)]
        [InlineData("GetTypeDetails?connectionId=99999&typeId=x", HttpStatusCode.NotFound)]
        [InlineData("GetImportMappingTemplateForEdit?templateId=99999", HttpStatusCode.NotFound)]
        [InlineData("GetNodes?connectionId=99999", HttpStatusCode.InternalServerError)]
        public async Task BadInputIsRefused(string path, HttpStatusCode expected)
        {
            // A missing connectionId gives 400 and an unknown one 404, except GetNodes, which
            // answers an unknown id with 500. Every refusal carries success false.
            var (status, body) = await Call(Api + path);
            Assert.Equal(expected, status);
            Assert.False((bool)body["success"]);
        }
    }
}
