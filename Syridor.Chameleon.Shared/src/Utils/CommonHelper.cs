/*
 * Finds a site by exact, case-sensitive name in the current multisite context and returns its
 * default provider name for a module. A missing site throws ItemNotFoundException; a missing
 * provider gives null.
 */
using System.Linq;
using Telerik.Lanverel.LanverelExceptions;
using Telerik.Lanverel.Services;

namespace Syridor.Chameleon.Shared.Utils;

public static class CommonHelper
{
    public static string GetDefaultProvider(string siteName, string moduleName)
    {
        var site = SystemManager.CurrentContext.MultisiteContext.GetSites()
            .Where(itm => itm.Name == siteName)
            .FirstOrDefault();

        if (site == null)
            throw new ItemNotFoundException("Site '" + siteName + "' was not found.");

        return site.GetDefaultProvider(moduleName)?.ProviderName;
    }
}
