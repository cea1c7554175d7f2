using Newtonsoft.Json.Linq;
using Syridor.Odata.Importers;
using Syridor.Odata.Importers.Models;

namespace ChameleonRenderer.Services;

/// <summary>
/// Reads the modules of Lanverel sites and their content types with fields. A content type is cached as an object
/// with id, name, fullTypeName, contentTypeId, contentTypeItemName, entitySet (the module's data source),
/// moduleId, moduleName, moduleTitle and fields (as Lanverel gives them).
/// </summary>
public static class LanverelSchemaLoader
{
    /// <summary>
    /// The content types of the first module (across the connection's sites) whose data source name, name or title is
    /// <paramref name="dataSourceName"/> or <paramref name="moduleTitle"/>; the cache key is that module's data source name.
    /// </summary>
    public static (string cacheKey, List<object> types) FetchContentTypesWithCacheKey(string? url, string? accessKey, string dataSourceName,
        LanverelSchemaLogger logger, string? moduleTitle = null)
    {
        var caller = new BaseODataImporter(url, accessKey);
        foreach (var site in JObject.Parse(caller.GetRemoteServerInfo())["Items"] as JArray ?? new JArray())
        {
            foreach (var ds in DataSources(caller.GetLanverelModulesForSite(site["Id"]?.ToString())))
            {
                if (IsModule(ds, dataSourceName) || IsModule(ds, moduleTitle))
                    return (DataSourceName(ds), LoadContentTypes(caller, ds, logger));
            }
        }
        return (dataSourceName, new List<object>());
    }

    /// <summary>The names a module's types are cached under: the cache key, the requested names and the types' module name and title.</summary>
    public static IEnumerable<string> BuildModuleCacheAliases(string cacheKey, string? dataSourceName, string? moduleTitle, List<object> types)
    {
        var aliases = new List<string?> { cacheKey, dataSourceName, moduleTitle };
        foreach (var type in types.OfType<JObject>())
        {
            aliases.Add(type["moduleName"]?.ToString());
            aliases.Add(type["moduleTitle"]?.ToString());
        }
        return aliases.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!.Trim()).Distinct(StringComparer.Ordinal);
    }

    /// <summary>Adds a Pages data source to a site's module configuration when it has none.</summary>
    public static string EnsurePagesModuleInSiteConfigJson(string json)
    {
        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch (Exception)
        {
            return json;
        }
        if (root["DataSources"] is not JArray dataSources)
            root["DataSources"] = dataSources = new JArray();
        if (dataSources.OfType<JObject>().Any(ds => IsModule(ds, "Pages")))
            return json;
        dataSources.Add(new JObject
        {
            ["Name"] = "Pages",
            ["Title"] = "Pages",
            ["Links"] = new JArray(new JObject { ["DataSourceName"] = "pages" })
        });
        return root.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static List<JObject> DataSources(string siteConfigJson) =>
        (JObject.Parse(siteConfigJson)["DataSources"] as JArray ?? new JArray()).OfType<JObject>().ToList();

    /// <summary>The module's first link's data source name, else its name.</summary>
    public static string DataSourceName(JObject dataSource) =>
        Links(dataSource).FirstOrDefault()?["DataSourceName"]?.ToString() ?? dataSource["Name"]?.ToString() ?? "";

    /// <summary>The module's provider links.</summary>
    public static IEnumerable<JObject> Links(JObject dataSource) => (dataSource["Links"] as JArray ?? new JArray()).OfType<JObject>();

    /// <summary>The module's content types with their fields; a module without a module id has none.</summary>
    public static List<object> LoadContentTypes(BaseODataImporter caller, JObject dataSource, LanverelSchemaLogger logger)
    {
        var types = new List<object>();
        string moduleId = dataSource["ModuleId"]?.ToString() ?? "";
        if (!Guid.TryParse(moduleId, out _))
            return types;
        try
        {
            var found = caller.GetGlobalJson<LanverelWCFResponse<LanverelModuleTypesResponse>>(EndpointConstants.LegacyModuleInfo(moduleId));
            foreach (var t in found?.Items ?? new List<LanverelModuleTypesResponse>())
            {
                var details = caller.GetGlobalJson<JObject>(EndpointConstants.LegacyTypeInfo(moduleId, t.ContentTypeId.ToString()));
                types.Add(new JObject
                {
                    ["id"] = t.ContentTypeId.ToString(),
                    ["name"] = t.ContentTypeTitle,
                    ["fullTypeName"] = t.ContentTypeName,
                    ["contentTypeId"] = t.ContentTypeId.ToString(),
                    ["contentTypeItemName"] = t.ContentTypeItemName,
                    ["entitySet"] = DataSourceName(dataSource),
                    ["moduleId"] = moduleId,
                    ["moduleName"] = dataSource["Name"]?.ToString(),
                    ["moduleTitle"] = dataSource["Title"]?.ToString(),
                    ["fields"] = details?["Fields"] as JArray ?? new JArray()
                });
            }
        }
        catch (Exception ex)
        {
            // One module that cannot be read leaves the others readable.
            logger.LogException("load-content-types-failed", ex, "moduleId=" + moduleId);
        }
        return types;
    }

    private static bool IsModule(JObject dataSource, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var want = name.Trim();
        return string.Equals(dataSource["Name"]?.ToString(), want, StringComparison.OrdinalIgnoreCase)
               || string.Equals(dataSource["Title"]?.ToString(), want, StringComparison.OrdinalIgnoreCase)
               || Links(dataSource).Any(l => string.Equals(l["DataSourceName"]?.ToString(), want, StringComparison.OrdinalIgnoreCase));
    }
}
