/*
 * Runs the importer against the site app from LanverelSite, started once for the whole test class,
 * and checks both the importer's remote calls and its standalone helpers. The fixture binds the
 * site to a free port and exposes its base address, the access key and ids from the site's data,
 * and each test builds a new importer from that address and key. The remote tests cover site and
 * module listing, per-site filtering, uploading an image and reading it back, and the HTTP detail
 * reported when a call fails. The remaining tests cover script compilation, link JSON, step
 * matching and log items without any network calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LanverelSite;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon.Shared.Models;
using Syridor.Odata.Importers;
using Syridor.Odata.Importers.Models;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The stand-in CMS site, started in-process on 127.0.0.1 with its shipped data.</summary>
    public sealed class LanverelSiteFixture : IAsyncLifetime
    {
        /// <summary>
        /// The key the site accepts; tests that pass wrong instead expect HTTP 401.
        /// </summary>
        public const string Key = "local-dev-key";
        /// <summary>
        /// Site ids used as the sf_site filter and as the site argument of uploads and reads.
        /// </summary>
        public const string MainSite = "fd273cba-6cf9-4f18-ba5b-58ccdd03519c";
        public const string PartnerSite = "087e54d3-99d1-4f26-a556-a6a20b9e6bdd";
        /// <summary>
        /// Id of an album in the site's data; an upload places the image under it, and the image
        /// reads back with it as its ParentId.
        /// </summary>
        public static readonly Guid Album = Guid.Parse("6f39840f-8cd9-4e01-88b5-c50dcfc6d54e");
        private WebApplication _app;

        public string Url { get; private set; }

        /// <summary>
        /// xUnit calls this once before the class's tests run; port 0 lets the system choose a free
        /// port, so Url can only be read from the app after StartAsync has bound it.
        /// </summary>
        public async Task InitializeAsync()
        {
            _app = SiteApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        /// <summary>
        /// Stops and disposes the site after the last test of the class.
        /// </summary>
        public Task DisposeAsync() => _app.DisposeAsync().AsTask();
    }

    public class ImportersTests : IClassFixture<LanverelSiteFixture>
    {
        private readonly LanverelSiteFixture _site;

        public ImportersTests(LanverelSiteFixture site) => _site = site;

        /// <summary>
        /// Builds a new importer from the fixture's address, with a slash appended, and the given
        /// key; passing another key tests refusal.
        /// </summary>
        private BaseODataImporter Importer(string key = LanverelSiteFixture.Key) => new BaseODataImporter(_site.Url + "/", key);

        [Fact]
        public void ImporterReadsSitesModulesAndEntitySetsAndAWrongKeyIsRefused()
        {
            var sites = JObject.Parse(Importer().GetRemoteServerInfo())["Items"];
            Assert.Equal(new[] { "Main site", "Partner site" }, sites.Select(s => (string)s["Name"]));
            // A wrong key surfaces as an HttpRequestException whose message carries 401, not as a
            // null result.
            var ex = Assert.Throws<HttpRequestException>(() => Importer("wrong").GetRemoteServerInfo());
            Assert.Contains("401", ex.Message);

            // Collects the provider names of every link in every data source, flattened in order.
            var links = JObject.Parse(Importer().GetLanverelModulesForSite(LanverelSiteFixture.PartnerSite))["DataSources"]
                .SelectMany(d => d["Links"]).Select(l => (string)l["ProviderName"]);
            Assert.Equal(new[] { "PartnerBlogsProvider", "LibrariesProvider" }, links);

            // The partner site sees only its own blog.
            var blogs = Importer().GetGlobalJson<JObject>("api/default/blogs?$select=Id,Title&$orderby=Title&sf_site=" + LanverelSiteFixture.PartnerSite);
            Assert.Equal("[{\"Id\":\"02aef93a-7255-47e3-bc96-accaaaea322a\",\"Title\":\"Partner news\"}]", blogs["value"].ToString(Formatting.None));
            // An unknown path gives null rather than an exception.
            Assert.Null(Importer().GetGlobalJson<JObject>("api/default/nothing"));
        }

        [Fact]
        public void ModuleDetailsListTheModuleBuilderTypesAndAreEmptyForOtherModules()
        {
            // Padding and lower case in the module name still find the module, which has exactly
            // one module entry and one content type.
            var details = Importer().GetSiteModuleDetails(" press releases ");
            var modules = (LanverelWCFResponse<LanverelModuleResponse>)details["ModuleDetails"];
            Assert.Equal(Guid.Parse("c033a7b2-d9eb-44ac-a3a4-1e58fb3e7674"), modules.Items.Single().ModuleId);
            var types = (LanverelWCFResponse<LanverelModuleTypesResponse>)details["ContentTypes"];
            Assert.Equal("Telerik.Lanverel.DynamicTypes.Model.PressReleases.PressRelease", types.Items.Single().ContentTypeName);

            // A built-in module has no module-builder entry, so both lists are empty; ContentTypes
            // is checked through JObject.FromObject so that its Items can be read as JSON.
            var builtIn = Importer().GetSiteModuleDetails("Blogs");
            Assert.Empty(((LanverelWCFResponse<LanverelModuleResponse>)builtIn["ModuleDetails"]).Items);
            Assert.Empty(JObject.FromObject(builtIn["ContentTypes"])["Items"]);
        }

        /// <summary>
        /// Only dotted type names qualify: surrounding spaces, underscores and digits are accepted,
        /// while a bare word, a GUID, a name with an inner space and null are refused.
        /// </summary>
        [Theory]
        [InlineData("Telerik.Lanverel.Libraries.Model.Image", true)]
        [InlineData(" Custom.Types.Model_2 ", true)]
        [InlineData("Image", false)]
        [InlineData("ab6ed6c7-baf7-40e2-813a-a85ead3d6f75", false)]
        [InlineData("Some Type.Name", false)]
        [InlineData(null, false)]
        public void ModuleEditorFallbackNeedsAFullTypeName(string typeId, bool expected)
        {
            Assert.Equal(expected, BaseODataImporter.CanUseModuleEditorFallback(typeId));
        }

        [Fact]
        public void UploadedImageIsFoundAfterwardsAndFailuresGiveTheHttpDetail()
        {
            var site = Guid.Parse(LanverelSiteFixture.MainSite);
            // On success the id is returned and the out detail stays null; the twelfth argument,
            // the album id, becomes the item's parent.
            var id = Importer().TryUploadLibraryImageAndGetId(new byte[] { 1, 2, 3 }, "Hero", "image/png", "hero", "hero.png", "images",
                "Telerik.Lanverel.Libraries.Model.Image", site, "", "en", Guid.Empty, LanverelSiteFixture.Album, Guid.Empty, false, out var detail);
            Assert.NotNull(id);
            Assert.Null(detail);

            var item = (JObject)Importer().GetItem("images", id.Value, site, "LibrariesProvider", "en", "$select=Id,Title,ParentId,TotalSize");
            Assert.Equal("Hero", (string)item["Title"]);
            Assert.Equal(LanverelSiteFixture.Album, (Guid)item["ParentId"]);
            // TotalSize equals the three bytes that were uploaded.
            Assert.Equal(3, (int)item["TotalSize"]);
            // An unknown id reads back as null.
            Assert.Null(Importer().GetItem("images", Guid.NewGuid(), site, "", "en", "$select=Id"));
            // Another provider does not see it.
            Assert.Null(Importer().GetItem("images", id.Value, site, "BlogsProvider", "", null));

            // A random parent id that matches no album makes the upload fail: the id is null and
            // detail starts with HTTP 400.
            Assert.Null(Importer().TryUploadLibraryImageAndGetId(new byte[] { 1 }, "Lost", "image/png", "lost", "lost.png", "images",
                "Telerik.Lanverel.Libraries.Model.Image", site, "", "", Guid.Empty, Guid.NewGuid(), Guid.Empty, false, out detail));
            Assert.StartsWith("HTTP 400", detail);
            // With a wrong key the same call fails with HTTP 401 in detail instead of throwing,
            // unlike GetRemoteServerInfo.
            Assert.Null(Importer("wrong").TryUploadLibraryImageAndGetId(new byte[] { 1 }, "Lost", "image/png", "lost", "lost.png", "images",
                "Telerik.Lanverel.Libraries.Model.Image", site, "", "", Guid.Empty, LanverelSiteFixture.Album, Guid.Empty, false, out detail));
            Assert.StartsWith("HTTP 401", detail);
        }

        [Fact]
        public void FieldMappingScriptsSetTheResultFromTheSourceItemAndKeepTheLastGoodCompile()
        {
            // The engine keeps compiled scripts in static state shared by all tests, so it is
            // cleared first; Compile returns the errors, which are empty on success, and stores
            // the script under its name.
            ImportFieldMappingScriptEngine.Clear();
            Assert.Empty(ImportFieldMappingScriptEngine.Compile("LanverelResult = SourceItem.Name.ToUpperInvariant();", " Upper "));
            var context = new FieldMappingScriptContext { SourceItem = new BaseModel { Name = "post" } };
            // Names are matched after trimming and without regard to case, so the script compiled
            // as " Upper " is found as upper here and as UPPER later.
            ImportFieldMappingScriptEngine.Run("upper", context);
            Assert.Equal("POST", context.LanverelResult);

            // A broken script reports its errors and leaves the earlier one in place.
            Assert.NotEmpty(ImportFieldMappingScriptEngine.Compile("LanverelResult = ;", "upper"));
            // EnsureCompiled turns the same compile errors into an InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ImportFieldMappingScriptEngine.EnsureCompiled("LanverelResult = ;", "upper"));
            // The result is reset so that the next assert proves the earlier, good script ran
            // again.
            context.LanverelResult = null;
            ImportFieldMappingScriptEngine.Run("UPPER", context);
            Assert.Equal("POST", context.LanverelResult);

            // Running a name that was never compiled throws rather than doing nothing.
            var ex = Assert.Throws<InvalidOperationException>(() => ImportFieldMappingScriptEngine.Run("never", context));
            Assert.Contains("is not compiled", ex.Message);
            // Blank script text with a blank name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => ImportFieldMappingScriptEngine.Compile("", " "));
        }

        [Fact]
        public void LinkFieldJsonIsOneLinkWithEveryKey()
        {
            var id = Guid.NewGuid();
            // Named arguments set text and id, and the href is passed with spaces around it; the
            // result is a JSON array holding exactly one link object.
            var link = JArray.Parse(LanverelLinkField.CreateLinkJson(" https://example.org/a ", text: "A", id: id)).Single();
            Assert.Equal(id.ToString("D"), (string)link["id"]);
            // The href comes back trimmed, and the type defaults to URL, the target to JSON null,
            // the anchor to an empty string and classList to an empty array.
            Assert.Equal("https://example.org/a", (string)link["href"]);
            Assert.Equal("URL", (string)link["type"]);
            Assert.Equal(JTokenType.Null, link["target"].Type);
            Assert.Equal("", (string)link["anchor"]);
            Assert.Empty(link["classList"]);
            // A blank href throws instead of producing an empty link.
            Assert.Throws<ArgumentException>(() => LanverelLinkField.CreateLinkJson(" "));
        }

        [Fact]
        public void StepsMatchItemsByTrimmedTemplateNameOnlyUnderTheItemTypeCondition()
        {
            // The trailing space in the template name is trimmed before matching and case is
            // ignored, so article matches.
            var item = new BaseModel { TemplateName = "Article " };
            // With no condition, any item matches.
            Assert.True(new ImportStep().IsStepMatchingItem(item));
            Assert.True(new ImportStep { Condition = ImportStep.IMPORT_CONDITION_ITEM_TYPE, ConditionValue = "article" }.IsStepMatchingItem(item));
            Assert.False(new ImportStep { Condition = ImportStep.IMPORT_CONDITION_ITEM_TYPE, ConditionValue = "page" }.IsStepMatchingItem(item));
            Assert.False(new ImportStep { Condition = "Other", ConditionValue = "article" }.IsStepMatchingItem(item));
            // The item-type condition without a value matches nothing.
            Assert.False(new ImportStep { Condition = ImportStep.IMPORT_CONDITION_ITEM_TYPE }.IsStepMatchingItem(item));
        }

        [Fact]
        public void LogItemsTakeTheSourceFieldsFromModelsAndJson()
        {
            var model = new BaseModel { Id = "7", Name = "Home", TemplateName = "Page", FullBreadCrumb = new List<BasicBreadcrumbModel>() };
            // The second argument is the item's index in its source collection, and the empty
            // breadcrumb list is stored as the JSON text [].
            var fromModel = new ImportActionLogItem(model, 3);
            Assert.Equal(("7", "Home", "Page", "[]", 3),
                (fromModel.SitecoreId, fromModel.SitecoreName, fromModel.SitecoreTemplate, fromModel.BreadcrumbJSON, fromModel.IndexInOriginalCollection));
            // A null model with no index still builds, and its index is -1.
            Assert.Equal(-1, new ImportActionLogItem((BaseModel)null).IndexInOriginalCollection);

            // From JSON, the numeric Id 9 becomes the string 9; JsonView is set separately and
            // rendered indented, which is why there is a space after the colon.
            var fromJson = new ImportActionLogItem(new JObject { ["Id"] = 9, ["Name"] = "Row", ["TemplateName"] = "Table" }) { JsonView = new JObject { ["a"] = 1 } };
            Assert.Equal(("9", "Row", "Table"), (fromJson.SitecoreId, fromJson.SitecoreName, fromJson.SitecoreTemplate));
            Assert.Contains("\"a\": 1", fromJson.JsonViewString);
            // A JSON object without Name and TemplateName makes the constructor throw
            // NullReferenceException, which the test expects.
            Assert.Throws<NullReferenceException>(() => new ImportActionLogItem(new JObject { ["Id"] = 9 }));
        }
    }
}
