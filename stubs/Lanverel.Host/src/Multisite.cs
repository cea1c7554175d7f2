// Stand-in for the CMS host's API: a plain in-memory replacement that holds only the members the
// project's code calls. It is not the host; it lets the code that runs inside the host run here.
using System.Collections.Generic;

namespace Telerik.Lanverel.Services
{
    public class SystemManager
    {
        public static SystemManager CurrentContext { get; } = new SystemManager();

        public MultisiteContext MultisiteContext { get; } = new MultisiteContext();

        /// <summary>Runs the work at once: the stand-in has no users to elevate.</summary>
        public static void RunWithElevatedPrivilege(RunWithElevatedPrivilegeDelegate work)
        {
            work(new object[0]);
        }
    }

    public delegate void RunWithElevatedPrivilegeDelegate(object[] args);

    /// <summary>The host's sites; the host that loads the code fills them.</summary>
    public class MultisiteContext
    {
        public List<Site> Sites { get; } = new List<Site>();

        public IEnumerable<Site> GetSites()
        {
            return Sites;
        }
    }

    public class Site
    {
        public string Name { get; set; }

        /// <summary>Default provider name per module name.</summary>
        public Dictionary<string, string> DefaultProviders { get; } = new Dictionary<string, string>();

        public ProviderLink GetDefaultProvider(string moduleName)
        {
            return DefaultProviders.TryGetValue(moduleName, out var name) ? new ProviderLink { ProviderName = name } : null;
        }
    }

    public class ProviderLink
    {
        public string ProviderName { get; set; }
    }
}

namespace Telerik.Lanverel.LanverelExceptions
{
    public class ItemNotFoundException : System.Exception
    {
        public ItemNotFoundException(string message) : base(message) { }
    }
}

namespace Telerik.Lanverel.Pages.Model
{
    /// <summary>Data of a widget on a page; passed through by the personalization contracts.</summary>
    public class ControlData
    {
    }
}
