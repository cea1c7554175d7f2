/*
 * Tests SitecoreRepository without a database, in two ways. Some tests set an empty connection
 * string so the repository serves its placeholder items. Others hand a hand-built list to AllItems
 * and call InitAllItems to index it. Between them they check URLs, breadcrumbs, search, site
 * detection, subtree exclusion, detached items, counts, exports, cached subtree statistics and the
 * fallbacks of the database members. xUnit builds a new instance per test and calls Dispose after
 * it. Dispose and LoadTree both clear the shared tree and statistics, so no test sees another's
 * data or cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Sitecore;
using Xunit;

namespace BackEnd.Tests
{
    // No SQL Server runs here: every test works without a connection string, on the placeholder
    // items or on a tree handed to the repository's in-memory index.
    public class SitecoreTests : IDisposable
    {
        /// <summary>
        /// Fixed ids let assertions name nodes of LoadTree's tree: RootId is the "sitecore" root,
        /// ContentId the content node, SiteId, HomeId and AboutId the Alpha chain, MediaId the
        /// media library, and LostId and ClipId the detached chain.
        /// </summary>
        private const string RootId = "11111111-1111-1111-1111-111111111111";
        private const string ContentId = "0de95ae4-41ab-4d01-9eb0-67441b7c2450";
        private const string SiteId = "a0000000-0000-0000-0000-000000000001";
        private const string HomeId = "a0000000-0000-0000-0000-000000000002";
        private const string AboutId = "a0000000-0000-0000-0000-000000000003";
        private const string MediaId = "3d6658d8-a0bf-4e75-b3e2-d050fabcf4e1";
        private const string LostId = "b0000000-0000-0000-0000-000000000001";
        private const string ClipId = "b0000000-0000-0000-0000-000000000002";

        private readonly SitecoreRepository repo = new SitecoreRepository();

        public void Dispose()
        {
            // The loaded tree and the statistics cache are static; leave them unloaded.
            repo.AllItems = null;
            // Clearing the statistics as well as the items keeps one test's cached statistics away
            // from the next. Once anything is cached, an uncached node reads as empty.
            repo.ResetStatistics();
        }

        /// <summary>
        /// TemplateName and Type get the same value, so the type-based categories and the site
        /// heuristic both see the template given here.
        /// </summary>
        private static BaseModel Item(string id, string parentId, string name, string template)
        {
            return new BaseModel(null) { Id = id, ParentId = parentId, Name = name, TemplateName = template, Type = template };
        }

        // Master root > content > Alpha (Home > About), Beta, Shared; media library > logo.png;
        // plus a detached chain Lost > Clip whose parent is not loaded. About and Home come before
        // their parents, as rows ordered by parent id can.
        private void LoadTree()
        {
            // Resetting first means the statistics test starts with an empty cache, however the
            // earlier tests ran.
            repo.ResetStatistics();
            repo.AllItems = new List<BaseModel>
            {
                Item(AboutId, HomeId, "About", "Page"),
                Item(HomeId, SiteId, "Home", "Page"),
                Item(RootId, null, "sitecore", "Root"),
                Item(ContentId, RootId, "content", "Main Section"),
                Item(SiteId, ContentId, "Alpha", "Node"),
                Item("a0000000-0000-0000-0000-000000000004", ContentId, "Beta", "Headless Site"),
                Item("a0000000-0000-0000-0000-000000000005", ContentId, "Shared", "Data Folder"),
                Item(MediaId, RootId, "media library", "Media folder"),
                Item("a0000000-0000-0000-0000-000000000006", MediaId, "logo.png", "Image"),
                Item(LostId, "c0000000-0000-0000-0000-000000000000", "Lost", "Page"),
                Item(ClipId, LostId, "Clip", "Video"),
            };
            // The assertions read AllItemsByKey and FullUrl, which are read only after this call
            // has indexed the list.
            repo.InitAllItems();
        }

        /// <summary>
        /// Rows from the export and overview members come back as plain objects, so columns are
        /// read by property name through reflection. A missing column makes GetProperty return
        /// null, and the test then fails with a NullReferenceException.
        /// </summary>
        private static object Col(object row, string name)
        {
            return row.GetType().GetProperty(name).GetValue(row);
        }

        private static HashSet<string> Ids(params string[] ids)
        {
            // The set ignores case only. Braces around an id still have to be handled by the
            // repository, as the exclusion test checks.
            return new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void PlaceholderModeServesBrowsableTreeWithoutDatabase()
        {
            repo.ConnectionString = string.Empty;

            // Five placeholder items: the three roots Content, Media Library and Templates, plus
            // Home and About Us.
            Assert.Equal(5, repo.GetItems().Count);
            var roots = repo.GetRootItems();
            Assert.Equal(new[] { "Content", "Media Library", "Templates" }, roots.Select(r => r.Name));
            var home = Assert.Single(roots[0].Children);
            Assert.Equal("/Content/Home", home.FullUrl);
            // The connection string's reload also recalculates the URL index.
            Assert.Same(home, repo.LocateItemByUrl("/content/home"));
            var about = Assert.Single(home.Children);
            // The path holds the ancestors only, without the item itself, so About gives Content,
            // Home.
            var (item, path) = repo.GetItemWithPath(about.Id);
            Assert.Same(about, item);
            Assert.Equal(new[] { "Content", "Home" }, path.Select(p => p.Name));
            // With no exclusions, the export lists the placeholder items under Content, in tree
            // order.
            Assert.Equal(new object[] { "Home", "About Us" }, repo.GetContentItemsForExport(null).Select(r => Col(r, "name")));
        }

        [Fact]
        public void TreeBuildsUrlsBreadcrumbsSearchSitesAndReloadsOnNewConnectionString()
        {
            LoadTree();

            // The URL joins the names from the root down, although About was listed before its
            // parents. Lost's parent is not loaded, so its URL starts at itself.
            Assert.Equal("/sitecore/content/Alpha/Home/About", repo.AllItemsByKey[AboutId].FullUrl);
            Assert.Equal("/Lost", repo.AllItemsByKey[LostId].FullUrl);
            Assert.Equal(new[] { "sitecore", "content", "Alpha", "Home" }, repo.GetItemWithPath(AboutId).path.Select(p => p.Name));
            Assert.Null(repo.GetItemWithPath("not-loaded").item);
            // The query is trimmed and matched without case. Only Home matches, and its path is
            // its three ancestors.
            var hit = Assert.Single(repo.SearchItems(" HOME "));
            Assert.Equal(HomeId, hit.item.Id);
            Assert.Equal(new[] { "sitecore", "content", "Alpha" }, hit.path.Select(p => p.Name));
            // A blank query returns nothing rather than every item.
            Assert.Empty(repo.SearchItems(" "));

            // Exact lookup is case- and space-insensitive; otherwise a suffix match is taken.
            Assert.Equal(AboutId, repo.LocateItemByUrl("/sitecore/CONTENT/ALPHA/HOME/ABOUT ").Id);
            // No URL equals "/home/about", so the match on the end of About's URL is taken.
            Assert.Equal(AboutId, repo.LocateItemByUrl("/home/about").Id);
            Assert.Null(repo.LocateItemByUrl("/nowhere"));

            // Sites: content children with a "Home" child or a template naming a site.
            var sites = repo.GetSitesByHeuristic();
            // Alpha qualifies through its Home child and Beta through the "Headless Site"
            // template. Shared, a Data Folder without a Home child, does not.
            Assert.Equal(new[] { "Alpha", "Beta" }, sites.Select(s => s.Name));
            Assert.Equal(new[] { true, false }, sites.Select(s => s.HasChildren));

            // Setting the connection string reloads the five placeholder items, so the loaded tree
            // and its index entries are gone.
            repo.ConnectionString = string.Empty;
            Assert.Equal(5, repo.AllItems.Count);
            Assert.False(repo.AllItemsByKey.ContainsKey(AboutId));
        }

        [Fact]
        public void ExclusionCoversSubtreesAndDetachedItemsLeaveTheCounts()
        {
            LoadTree();

            // About lies under Home, so excluding Home covers it. Here Home's id is given in
            // braces and upper case.
            Assert.True(repo.IsItemOrDescendantExcluded(AboutId, Ids("{" + HomeId.ToUpperInvariant() + "}")));
            // Excluding a descendant does not exclude its ancestor.
            Assert.False(repo.IsItemOrDescendantExcluded(HomeId, Ids(AboutId)));
            Assert.False(repo.IsItemOrDescendantExcluded(AboutId, Ids()));
            // GhostRootId stands for the detached items. It covers Clip, under Lost, but not
            // About, which is attached.
            Assert.True(repo.IsItemOrDescendantExcluded(ClipId, Ids(SitecoreRepository.GhostRootId)));
            Assert.False(repo.IsItemOrDescendantExcluded(AboutId, Ids(SitecoreRepository.GhostRootId)));

            Assert.True(repo.IsItemDetached(ClipId));
            Assert.False(repo.IsItemDetached(AboutId));
            Assert.False(repo.IsItemDetached("not-loaded"));
            // Only the top of the detached chain counts as a root orphan, not Clip below it.
            Assert.Equal(new[] { LostId }, repo.GetRootOrphanIds());
            // Two detached items, Lost and Clip. Excluding Clip leaves 1, and excluding Lost also
            // removes Clip below it, leaving 0.
            Assert.Equal(2, repo.GetDetachedCountExcluding(null));
            Assert.Equal(1, repo.GetDetachedCountExcluding(Ids(ClipId)));
            Assert.Equal(0, repo.GetDetachedCountExcluding(Ids(LostId)));
            Assert.Equal(0, repo.GetDetachedCountExcluding(Ids(SitecoreRepository.GhostRootId)));

            // Detached items never count; categories are substring tests on the type.
            Assert.Equal((9, 2, 2, 2), repo.GetCountsExcluding(null));
            // Excluding Alpha removes Alpha, Home and About: 9 - 3 = 6, and both pages go.
            Assert.Equal((6, 0, 2, 2), repo.GetCountsExcluding(Ids(SiteId)));
            // Excluding the media library removes it and logo.png: 9 - 2 = 7, both media go, and
            // the last count drops by one.
            Assert.Equal((7, 2, 0, 1), repo.GetCountsExcluding(Ids("{" + MediaId.ToUpperInvariant() + "}")));

            // Media breakdown counts detached items too; generic media counts as a document.
            Assert.Equal((1, 1, 1), repo.GetMediaBreakdown());
            // Excluding Lost also excludes Clip below it, and only the middle count drops, from 1
            // to 0.
            Assert.Equal((1, 0, 1), repo.GetMediaBreakdown(Ids(LostId)));
        }

        [Fact]
        public void DashboardAndExportsFollowTheTreeAndTheExclusions()
        {
            LoadTree();

            var overview = repo.GetInstanceOverview();
            // The overview totals match GetCountsExcluding(null), plus the two detached items.
            Assert.Equal((9, 2, 2, 2, 2), (overview.totalItems, overview.pages, overview.media, overview.systemTemplatesData, overview.detachedCount));
            Assert.Equal(new object[] { "Alpha", "Beta" }, overview.sites.Select(s => Col(s, "name")));
            Assert.Equal("/sitecore/content/Alpha", Col(overview.sites[0], "path"));

            var content = repo.GetContentItemsForExport(null);
            // The rows follow the tree depth first under content, not the order of AllItems, where
            // About came first.
            Assert.Equal(new object[] { "Alpha", "Home", "About", "Beta", "Shared" }, content.Select(r => Col(r, "name")));
            Assert.Equal("/sitecore/content/Alpha/Home/About", Col(content[2], "path"));
            // Excluding Home drops Home and About.
            Assert.Equal(new object[] { "Alpha", "Beta", "Shared" }, repo.GetContentItemsForExport(Ids(HomeId)).Select(r => Col(r, "name")));

            var detached = repo.GetDetachedItemsForExport(null);
            Assert.Equal(new object[] { "Lost", "Clip" }, detached.Select(r => Col(r, "name")));
            Assert.All(detached, r => Assert.Equal("Detached", Col(r, "note")));
            // Excluding Clip leaves Lost. Excluding GhostRootId drops every detached row.
            Assert.Equal(new object[] { "Lost" }, repo.GetDetachedItemsForExport(Ids(ClipId)).Select(r => Col(r, "name")));
            Assert.Empty(repo.GetDetachedItemsForExport(Ids(SitecoreRepository.GhostRootId)));
        }

        [Fact]
        public void StatisticsCountSubtreesAndCacheThem()
        {
            LoadTree();

            var site = repo.GetStatistics(SiteId);
            // Alpha counts itself, Home and About (3). It has 1 direct child and 2 descendants,
            // and About lies 2 levels down.
            Assert.Equal((3, 1, 2, 2), (site.TotalItems, site.DirectChildren, site.TotalDescendants, site.MaxDepth));
            Assert.Equal(1, site.ContentTypeCounts["Node"]);
            Assert.Equal(2, site.ContentTypeCounts["Page"]);

            // The first request also starts the statistics of the top-level nodes in the background.
            Assert.True(SpinWait.SpinUntil(() => repo.GetAllStatistics().ContainsKey(RootId), TimeSpan.FromSeconds(10)));
            var root = repo.GetAllStatistics()[RootId];
            // The root counts itself, content, Alpha, Beta, Shared, Home, About, media library and
            // logo.png: 9 items, 8 descendants. The deepest is About, 4 levels down via content,
            // Alpha and Home.
            Assert.Equal((9, 8, 4), (root.TotalItems, root.TotalDescendants, root.MaxDepth));
            // A descendant cached on the way counts from itself, whichever node was asked first.
            var home = repo.GetStatistics(HomeId);
            Assert.Equal((2, 1, 1, 1), (home.TotalItems, home.DirectChildren, home.TotalDescendants, home.MaxDepth));
            // logo.png gives one ".png" entry, so file types come from the name's extension.
            Assert.Equal(1, root.FileTypeCounts[".png"]);

            // Once anything is cached, an uncached node is empty until recalculated.
            Assert.Equal(0, repo.GetStatistics(LostId).TotalItems);
            // With recalculate, Lost and Clip are counted: 2 items, 1 child, depth 1.
            var lost = repo.GetNodeStatistics(LostId, recalculate: true);
            Assert.Equal((2, 1, 1, 1), (lost.TotalItems, lost.DirectChildren, lost.TotalDescendants, lost.MaxDepth));
            Assert.Equal(1, lost.ContentTypeCounts["Video"]);
        }

        [Fact]
        public void DatabaseMembersFallBackWithoutConnectionString()
        {
            // The empty connection string loads the placeholder items, so every member below runs
            // with no database to reach.
            repo.ConnectionString = string.Empty;
            var about = repo.AllItems.Single(i => i.Name == "About Us");

            // With no database, the rendering, template and language members all return empty
            // results rather than throwing.
            var (renderings, finalRenderings) = repo.GetNodeRenderings(about.Id);
            Assert.Empty(renderings);
            Assert.Empty(finalRenderings);
            Assert.Empty(repo.GetItemIdsWithRenderings());
            Assert.Empty(repo.GetAllRenderings());
            Assert.Empty(repo.GetRenderingUsageCountsExcluding(null));
            Assert.Empty(repo.GetTemplates());
            Assert.Empty(repo.GetTemplatesWithFields());
            Assert.Empty(repo.GetItemCountsByLanguage());
            Assert.Empty(repo.GetItemCountsByLanguageExcluding(null));

            // Fields: the failed query leaves the item as it was, so it is not media.
            repo.LoadItemFields(about);
            Assert.Empty(about.Fields);
            Assert.False(repo.IsMediaItem(about));

            // ReadFile wraps the failure in a plain Exception with a fixed message and keeps the
            // cause as InnerException.
            var ex = Assert.Throws<Exception>(() => repo.ReadFile(Guid.NewGuid()));
            Assert.Equal("Error executing database command.", ex.Message);
            Assert.NotNull(ex.InnerException);

            // A field named BLOB makes the item count as media. The blob read then fails for lack
            // of a database.
            var media = new BaseModel(null) { Id = Guid.NewGuid().ToString(), Name = "pic.jpg" };
            media.Fields.Add(new FieldModel { Name = "BLOB", FieldName = "BLOB", Value = Guid.NewGuid().ToString() });
            Assert.True(repo.IsMediaItem(media));
            Assert.Throws<Exception>(() => repo.GetMediaItemBlob(media));
            var plain = new BaseModel(null) { Id = Guid.NewGuid().ToString() };
            plain.Fields.Add(new FieldModel { Name = "Title", FieldName = "Title", Value = "x" });
            // Without a BLOB field, GetMediaItemBlob throws InvalidOperationException instead of
            // trying the database.
            Assert.Throws<InvalidOperationException>(() => repo.GetMediaItemBlob(plain));

            // An absolute URL is refused, and the resolved path comes back empty.
            Assert.False(repo.TryGetMediaBytesForRelativeUrl("https://cdn.example/a.png", null, out _, out _, out _, out var absolute));
            Assert.Equal("", absolute);
            // For a relative URL, the query string is dropped from the resolved path. Home has no
            // media bytes, so the result is false and bytes is null.
            Assert.False(repo.TryGetMediaBytesForRelativeUrl("/Content/Home?sc_lang=en", null, out var bytes, out _, out _, out var resolved));
            Assert.Equal("/Content/Home", resolved);
            Assert.Null(bytes);
        }
    }
}
