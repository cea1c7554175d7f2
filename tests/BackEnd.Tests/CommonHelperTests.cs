/*
 * Checks that the default-provider lookup reads the named site's DefaultProviders map from the
 * shared multisite context. A missing entry returns null, and an unknown site name, including one
 * that differs only in letter case, throws ItemNotFoundException.
 */
using Syridor.Chameleon.Shared.Utils;
using Telerik.Lanverel.LanverelExceptions;
using Telerik.Lanverel.Services;
using Xunit;

namespace BackEnd.Tests
{
    public class CommonHelperTests
    {
        [Fact]
        public void DefaultProviderComesFromTheNamedSite()
        {
            var sites = SystemManager.CurrentContext.MultisiteContext.Sites;
            // The site list is shared state, so it is emptied both before and after the checks.
            sites.Clear();
            var site = new Site { Name = "Second" };
            site.DefaultProviders["News"] = "NewsProvider";
            sites.Add(new Site { Name = "Default" });
            sites.Add(site);

            Assert.Equal("NewsProvider", CommonHelper.GetDefaultProvider("Second", "News"));
            Assert.Null(CommonHelper.GetDefaultProvider("Second", "Blogs"));
            Assert.Null(CommonHelper.GetDefaultProvider("Default", "News"));
            Assert.Throws<ItemNotFoundException>(() => CommonHelper.GetDefaultProvider("second", "News"));
            sites.Clear();
        }
    }
}
