/*
 * Checks shared helpers: rewriting and listing inline images in HTML, the media extension
 * registry, the static RepositoryTiming store, the DecisionMaker chain, and BaseModel field
 * lookup, field loading, child trees and conversion of data rows. RepositoryTiming and
 * MediaExtensionRegistry hold static state. The constructor therefore resets timing, and Dispose
 * resets it again and restores the default extension lists, so each test starts from the same
 * state. MemoryRepository supplies items and fields to the models and counts load calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Utils;
using Syridor.Chameleon.Shared.Utils.DecisionMaker;
using Xunit;

namespace BackEnd.Tests
{
    public class SharedUtilsTests : IDisposable
    {
        /// <summary>
        /// In lookups below, a null language marks the value used when the fallback flag is set.
        /// </summary>
        private static FieldModel F(string name, string language, string value) =>
            new FieldModel { FieldName = name, Language = language, Value = value };

        public SharedUtilsTests() => RepositoryTiming.Reset();

        public void Dispose()
        {
            RepositoryTiming.Reset();
            // Configure replaces categories; put the built-in defaults back.
            MediaExtensionRegistry.Configure(
                new[] { "jpg", "jpeg", "png", "gif", "webp", "svg", "bmp", "ico", "tiff", "tif" },
                new[] { "mp4", "webm", "ogv", "mov", "avi", "mkv", "wmv", "flv", "m4v", "weba", "oga", "opus" },
                new[] { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "csv", "odt", "ods", "odp" });
        }

        [Fact]
        public void ItemBodyImagesAreRewrittenAndTimed()
        {
            // Body is stored under en and read with en-US, so the lookup falls back from the
            // region culture to its language.
            var item = new BaseModel(new MemoryRepository());
            item.FieldsList.Add(F("Body", "en", "<p><img src=\"/media/a.JPG\"><img src=\"https://cdn/b.png\"><img src=\"/media/c.pdf\"></p>"));

            string html;
            // The scope records one call under the key Import.RewriteImages, which is the group
            // followed by the name.
            using (RepositoryTiming.Scope("RewriteImages", "Import"))
            {
                // A new src is returned only for a relative media URL whose extension is a
                // registered image, and the .JPG check ignores case. Returning null leaves the tag
                // alone, so the CDN image and the PDF stay as they are.
                html = HtmlInlineImageHelpers.ReplaceImgSrcValues(item.GetValue("Body", "en-US"), (string src) =>
                    HtmlInlineImageHelpers.IsRelativeSiteMediaUrl(src) && MediaExtensionRegistry.IsImage(Path.GetExtension(src))
                        ? "/images/default-source/a.jpg" : null);
            }

            Assert.Equal("<p><img src=\"/images/default-source/a.jpg\"><img src=\"https://cdn/b.png\"><img src=\"/media/c.pdf\"></p>", html);
            Assert.Equal(1, RepositoryTiming.GetReport().ByMethod.Single(m => m.Key == "Import.RewriteImages").CallCount);
        }

        [Fact]
        public void ExtensionRegistryNormalizesAndConfigureReplacesCategories()
        {
            // A leading dot, surrounding spaces and case are ignored, but a double dot gives no
            // match.
            Assert.True(MediaExtensionRegistry.IsImage(" .JPG "));
            Assert.False(MediaExtensionRegistry.IsImage("..png"));
            Assert.False(MediaExtensionRegistry.IsVideo(null));
            Assert.Equal(MediaCategory.Unknown, MediaExtensionRegistry.GetMediaCategory(" "));

            // A non-null list replaces its category (dots and blanks cleaned); null keeps one.
            MediaExtensionRegistry.Configure(videoExtensions: new[] { "..PNG", " ", " mpg " }, documentExtensions: new string[0]);
            // The new video list contains png, yet GetMediaCategory still reports Image, so the
            // image category takes precedence. The empty document list makes pdf Unknown.
            Assert.True(MediaExtensionRegistry.IsVideo("mpg"));
            Assert.False(MediaExtensionRegistry.IsVideo("mp4"));
            Assert.True(MediaExtensionRegistry.IsVideo("png"));
            Assert.Equal(MediaCategory.Image, MediaExtensionRegistry.GetMediaCategory("png"));
            Assert.Equal(MediaCategory.Unknown, MediaExtensionRegistry.GetMediaCategory("pdf"));

            // The string form splits on semicolons and commas and drops empty parts. Only the
            // image list is replaced, so jpg no longer matches. mpg, now in both the image and
            // video lists, reports Image.
            MediaExtensionRegistry.ConfigureFromStrings(imageExtensions: "heic;;.avif, mpg");
            Assert.True(MediaExtensionRegistry.IsImage("AVIF"));
            Assert.False(MediaExtensionRegistry.IsImage("jpg"));
            Assert.Equal(MediaCategory.Image, MediaExtensionRegistry.GetMediaCategory("mpg"));
        }

        [Fact]
        public void RelativeSiteMediaUrlsAreRecognizedByPath()
        {
            // A path starting with media/, with or without a leading slash, counts regardless of
            // case and surrounding spaces, as long as a file name follows. A query string is
            // ignored. Absolute URLs, data: URLs and other folders do not count.
            Assert.True(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("media/x.png"));
            Assert.True(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl(" /MEDIA/a.jpg?w=10 "));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("/media/"));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("/media/?w=10"));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("https://host/media/a.png"));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("data:image/png;base64,AA=="));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl("/images/a.png"));
            Assert.False(HtmlInlineImageHelpers.IsRelativeSiteMediaUrl(null));
        }

        [Fact]
        public void ImgTagsAreFoundAndEnumerated()
        {
            // An img tag counts through data-udi alone, and the tag name is matched regardless of
            // case.
            Assert.True(HtmlInlineImageHelpers.HtmlContainsImgSrc("<IMG data-udi='umb://media/42'>"));
            Assert.False(HtmlInlineImageHelpers.HtmlContainsImgSrc("<p>no image</p>"));

            var html = "<img src=\" /media/a.jpg \"><img src='/media/a.jpg'><img src=\"/media/A.jpg\" data-udi=\" umb://media/1 \">"
                + "<img alt=\"no src\"><img src=\"\" data-udi=\"umb://media/2\"><img src=\"/media/b.jpg\" data-udi=\" \">";
            // Values are trimmed, and tags without a src or with an empty src are skipped.
            // Duplicates are removed case-sensitively, so /media/A.jpg stays beside /media/a.jpg.
            Assert.Equal(new[] { "/media/a.jpg", "/media/A.jpg", "/media/b.jpg" }, HtmlInlineImageHelpers.EnumerateImgSrcValues(html));

            // The context list keeps duplicates, with one entry per tag that has a non-empty src.
            // A blank data-udi is reported as null.
            var contexts = HtmlInlineImageHelpers.EnumerateImgTagContexts(html).ToList();
            Assert.Equal(new[] { "/media/a.jpg", "/media/a.jpg", "/media/A.jpg", "/media/b.jpg" }, contexts.Select(c => c.RawSrc));
            Assert.Equal(new[] { null, null, "umb://media/1", null }, contexts.Select(c => c.RawDataUdi));
            // FullImgTag is the tag's exact text, quote style included.
            Assert.Equal("<img src='/media/a.jpg'>", contexts[1].FullImgTag);
        }

        [Fact]
        public void ReplaceKeepsUnmappedTagsVerbatimAndEscapesQuotes()
        {
            // Null HTML gives null, and a null callback leaves the HTML unchanged.
            Assert.Null(HtmlInlineImageHelpers.ReplaceImgSrcValues(null, (string s) => "x"));
            Assert.Equal("<img src=\"a\">", HtmlInlineImageHelpers.ReplaceImgSrcValues("<img src=\"a\">", (Func<string, string>)null));

            var html = "<IMG  SRC = '/media/keep.jpg' ><img src=\"/media/throw.jpg\"><img src=\"/media/q.jpg\" data-udi=\"umb://media/9\">"
                + "<img src='/media/apos.jpg'><img src=\"/media/empty.jpg\">";
            // The callback covers five cases: returning the same value, throwing, a value with
            // double quotes, one with an apostrophe, and an empty string.
            var result = HtmlInlineImageHelpers.ReplaceImgSrcValues(html, ctx =>
            {
                switch (ctx.RawSrc)
                {
                    case "/media/keep.jpg": return "/media/keep.jpg";
                    case "/media/throw.jpg": throw new InvalidOperationException();
                    case "/media/q.jpg": return "/img?id=\"" + ctx.RawDataUdi + "\"";
                    case "/media/apos.jpg": return "/img/o'brien.jpg";
                    default: return "";
                }
            });

            // A tag whose new src is unchanged, whose callback throws, or whose result is empty is
            // kept exactly, spacing and case included. A replacement is escaped for the tag's own
            // quote character: &quot; inside double quotes and &#39; inside single quotes.
            Assert.Equal("<IMG  SRC = '/media/keep.jpg' ><img src=\"/media/throw.jpg\">"
                + "<img src=\"/img?id=&quot;umb://media/9&quot;\" data-udi=\"umb://media/9\">"
                + "<img src='/img/o&#39;brien.jpg'><img src=\"/media/empty.jpg\">", result);
        }

        [Fact]
        public void DataSrcIsNotTakenForSrc()
        {
            // TryGetHtmlAttribute skips "data-src" on purpose; the rewrite and the src list must too.
            var rewritten = HtmlInlineImageHelpers.ReplaceImgSrcValues(
                "<img data-src=\"/media/lazy.jpg\" src=\"/media/a.jpg\">", (string s) => s == "/media/a.jpg" ? "/new.jpg" : null);
            // Only the real src changes. data-src keeps its value even though it comes first.
            Assert.Equal("<img data-src=\"/media/lazy.jpg\" src=\"/new.jpg\">", rewritten);
            Assert.Equal(new[] { "/media/a.jpg" },
                HtmlInlineImageHelpers.EnumerateImgSrcValues("<img src=\"/media/a.jpg\" data-src=\"/media/lazy.jpg\">"));
        }

        [Fact]
        public void TimingAggregatesByKeyAndGroupAndFormatsTheReport()
        {
            // Name and group match regardless of case, so Load/Repo and load/repo fold into one
            // entry keyed Repo.Load. A null group gives a key of the name alone.
            RepositoryTiming.Record("Load", "Repo", 0);
            RepositoryTiming.Record("load", "repo", 5, "12 items");
            RepositoryTiming.Record("Free", null, 100000);
            RepositoryTiming.Record("Zero", "Z", 0);
            RepositoryTiming.Record("", "Repo", 100);
            // The scope records its call even when the body throws.
            void Fails() { using (RepositoryTiming.Scope("Fails", "Repo")) throw new InvalidOperationException(); }
            Assert.Throws<InvalidOperationException>(Fails);

            var report = RepositoryTiming.GetReport();
            var load = report.ByMethod.Single(m => m.Key == "Repo.Load");
            // Two calls of 0 and 5 ms give a total of 5, an integer average of 2, a minimum of 0,
            // a maximum of 5, and the extra text from the last call.
            Assert.Equal((2, 5L, 2L, 0L, 5L, "12 items"), (load.CallCount, load.TotalMs, load.AvgMs, load.MinMs, load.MaxMs, load.LastExtra));
            // Methods are ordered by total time, so Free, at 100000 ms, comes first.
            Assert.Equal("Free", report.ByMethod[0].Key);
            Assert.Equal(1, report.ByMethod.Single(m => m.Key == "Repo.Fails").CallCount);
            Assert.Equal(new[] { "Repo", "Z" }, report.ByGroup.Keys.OrderBy(k => k));
            // The group totals leave out Free, which has no group, so they sum to the overall
            // total minus its 100000 ms.
            Assert.Equal(report.TotalRecordedMs - 100000, report.ByGroup.Values.Sum());

            var lines = RepositoryTiming.GetReportString().Split(Environment.NewLine);
            Assert.Equal("=== Repository Timing Report (total " + report.TotalRecordedMs + " ms) ===", lines[0]);
            Assert.Contains("  Free: 100000 ms total, 1 calls, avg 100000 ms, min 100000, max 100000", lines);
            Assert.Contains("  Repo.Load: 5 ms total, 2 calls, avg 2 ms, min 0, max 5 [12 items]", lines);
            // Z.Zero's only call took 0 ms, and its line has no min and max part.
            Assert.Contains("  Z.Zero: 0 ms total, 1 calls, avg 0 ms", lines);
            Assert.Contains("  Z: 0 ms", lines);

            // After 40 more methods, the report lists at most 30 method lines.
            for (var i = 0; i < 40; i++)
                RepositoryTiming.Record("M" + i, "Many", i + 1);
            Assert.Equal(30, RepositoryTiming.GetReportString().Split(Environment.NewLine).Count(l => l.Contains(" calls, ")));

            RepositoryTiming.Reset();
            Assert.Empty(RepositoryTiming.GetReport().ByMethod);
            Assert.Equal(0, RepositoryTiming.GetReport().TotalRecordedMs);
        }

        [Fact]
        public void DecisionMakerKeepsTheLastMatchingThen()
        {
            object seen = null;
            // Then takes effect only after a When(true), and a later matching pair overrides an
            // earlier one. Execute returns the chosen value and also passes it to the callback.
            Assert.Equal("a", DecisionMaker.GetInstance().When(true).Then("a").When(false).Then("b").Execute(r => seen = r));
            Assert.Equal("a", seen);
            Assert.Equal("c", DecisionMaker.GetInstance().When(true).Then("a").When(true).Then("c").Execute());

            seen = "untouched";
            // A Then before any When is ignored. When nothing matches, Execute returns null and
            // does not call the callback.
            Assert.Null(DecisionMaker.GetInstance().Then("x").When(false).Then("y").Execute(r => seen = r));
            Assert.Equal("untouched", seen);
        }

        [Fact]
        public void FieldLookupsMatchLanguageNameAndFallbacks()
        {
            var item = new BaseModel();
            // These go into Fields. GetValue takes the name, then the language, then a fallback
            // language.
            item.Fields.AddRange(new[] { F("Title", null, "inv"), F("Title", "en", "Hello"), F("Title", "de", "Hallo") });
            Assert.Equal("Hallo", item.GetValue("Title", "de", "en"));
            // The fallback language matches regardless of case. A null fallback or a missing name
            // gives null.
            Assert.Equal("Hello", item.GetValue("Title", "fr", "EN"));
            Assert.Null(item.GetValue("Title", "fr", (string)null));
            Assert.Null(item.GetValue("Missing", "fr", "en"));

            // Once FieldsList holds entries, Title, which is only in Fields, is no longer found
            // and the lookup gives an empty string.
            item.FieldsList.AddRange(new[] { F("Page Title", "en", "T"), F("Page Title", null, "inv"), F("Flag", "en", "1"), F("Other", "en", "true") });
            // PageTitle finds the field named "Page Title", and EN-us falls back to en.
            Assert.Equal("T", item.GetValue("PageTitle", "EN-us"));
            Assert.Equal("", item.GetValue("PageTitle", "fr"));
            // With true, the field with a null language is used when no field matches the
            // language.
            Assert.Equal("inv", item.GetValue("PageTitle", "fr", true));
            Assert.Equal("", item.GetValue("Title", "en"));
            Assert.True(item.GetBoolValue("Flag", "en"));
            Assert.False(item.GetBoolValue("Other", "en"));
            // A missing field gives false even when the third argument is true.
            Assert.False(item.GetBoolValue("Missing", "en", true));

            // Without a language, the current UI culture is used. It is set here and restored
            // afterwards so other tests see the original culture.
            var saved = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("T", item.GetValue("PageTitle"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void LoadFieldsKeepsTheRepositoryAndTheFirstFieldPerName()
        {
            var own = new MemoryRepository();
            var other = new MemoryRepository();
            own.FieldsToLoad.AddRange(new[] { F("A", "en", "1"), F("A", "de", "2"), F("B", "en", "3") });
            var item = new BaseModel(own);
            item.FieldsDictionary["Stale"] = F("Stale", "en", "x");

            // LoadFields uses the repository the model was built with and ignores the one passed
            // in. The stale entry is dropped, and only the first field per name (A in en) stays in
            // FieldsDictionary.
            item.LoadFields(other);

            Assert.Equal((1, 0), (own.LoadCalls, other.LoadCalls));
            Assert.Equal(new[] { "A", "B" }, item.FieldsDictionary.Keys.OrderBy(k => k));
            Assert.Equal("1", item.FieldsDictionary["A"].Value);

            // A model without a repository takes the one passed in.
            var bare = new BaseModel();
            bare.LoadFields(other);
            Assert.Same(other, bare.Repository);
        }

        private static (MemoryRepository, BaseModel, BaseModel) Tree()
        {
            var repo = new MemoryRepository();
            // root has children c1 and c2, c1 has g1, and x hangs from an item that is not in the
            // list.
            BaseModel N(string id, string parent) => new BaseModel(repo) { Id = id, ParentId = parent };
            var root = N("root", null);
            var c1 = N("c1", "root");
            repo.AllItems.AddRange(new[] { root, c1, N("c2", "root"), N("g1", "c1"), N("x", "other") });
            return (repo, root, c1);
        }

        [Fact]
        public void DescendantsComeDepthFirstFromAllItemsAndAreCached()
        {
            var (repo, root, _) = Tree();

            // WithChildren finds direct children by ParentId in AllItems and keeps list order.
            Assert.Equal(new[] { "c1", "c2" }, root.WithChildren().Children.Select(c => c.Id));
            // Descendants come depth first: g1 follows its parent c1, before c2.
            Assert.Equal(new[] { "c1", "g1", "c2" }, root.GetChildrenDeepBF().Select(c => c.Id));

            repo.AllItems.Add(new BaseModel(repo) { Id = "c3", ParentId = "root" });
            // After c3 is added, the deep list is still the cached one, while WithChildren reads
            // AllItems again.
            Assert.Equal(new[] { "c1", "g1", "c2" }, root.GetChildrenDeepBF().Select(c => c.Id));
            Assert.Equal(new[] { "c1", "c2", "c3" }, root.WithChildren().Children.Select(c => c.Id));
        }

        [Fact]
        public void DescendantsIncludeGrandchildrenOfAChildListedBeforeAndAnotherItemsStayApart()
        {
            var (_, root, c1) = Tree();

            // Passing c1 gives c1's own descendants, the same as asking c1 directly.
            Assert.Equal(new[] { "g1" }, root.GetChildrenDeepBF(c1).Select(c => c.Id));
            Assert.Equal(new[] { "g1" }, c1.GetChildrenDeepBF().Select(c => c.Id));
            // The calls made for c1 leave root's result unchanged, so each item's descendants are
            // kept apart.
            Assert.Equal(new[] { "c1", "g1", "c2" }, root.GetChildrenDeepBF().Select(c => c.Id));
        }

        [Fact]
        public void DatabaseRowsBecomeModelsWithNullCells()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("HasChildren", typeof(bool));
            table.Rows.Add("1", "Home", true);
            table.Rows.Add("2", DBNull.Value, false);

            // The generic form maps columns to properties of the same name and turns DBNull into
            // null.
            var models = BaseModel.FromDatabaseRecords<BaseModel>(table);
            Assert.Equal(new[] { "1", "2" }, models.Select(m => m.Id));
            Assert.Equal(("Home", true), (models[0].Name, models[0].HasChildren));
            Assert.Null(models[1].Name);

            // The untyped form returns JSON objects, with DBNull as a JSON null token.
            var rows = BaseModel.FromDatabaseRecords(table);
            Assert.Equal(JTokenType.Null, rows[1]["Name"].Type);
            Assert.Equal("Home", (string)rows[0]["Name"]);
        }
    }
}
