/*
 * Builds and keeps, for each target connection, a tree of sites, modules and providers that is
 * read once over OData, and fills the content types cache as it goes. EnsureInitializedAsync must
 * run first: the cached getters and ResolveDataSourceName return null for a connection that has
 * not loaded. One gate serializes loads for all connections, and the stored schema is checked
 * again inside it, so concurrent first calls read the remote schema once. Module and provider node
 * ids carry the module's index in the loaded module list, which later requests use to find the
 * module again.
 */
using System.Collections.Concurrent;
using ChameleonRenderer.Repositories;
using Newtonsoft.Json.Linq;
using Syridor.Odata.Importers;

namespace ChameleonRenderer.Services;

/// <summary>
/// The schema of each target connection, read once until <see cref="Clear"/>: its sites, each site's modules
/// (node id <c>module:&lt;name&gt;:&lt;index&gt;</c>, the index counting the modules of all sites), each module's
/// providers (node id <c>provider:&lt;index&gt;:&lt;provider name&gt;</c>) and, in <see cref="LanverelContentTypesCache"/>,
/// the modules' content types with their fields.
/// </summary>
public sealed class LanverelInitState
{
    /// <summary>
    /// Outcome of a load; a failure has Success false, a Message and zero counts.
    /// </summary>
    public sealed class InitResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int SitesCount { get; set; }
        public int ModulesCount { get; set; }
        public int ContentTypesCount { get; set; }
    }

    /// <summary>
    /// A module's raw data source JSON and the site it was listed under; its position in
    /// Schema.Modules is its index.
    /// </summary>
    private sealed class Module
    {
        public string SiteId = "";
        public JObject DataSource = new();
    }

    private sealed class Schema
    {
        public readonly List<object> Sites = new();
        /// <summary>
        /// Module nodes per site id, matched ignoring case.
        /// </summary>
        public readonly Dictionary<string, List<object>> NodesBySite = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<Module> Modules = new();
        public InitResult Result = new();
    }

    /// <summary>
    /// Only complete loads are stored here, so a connection missing from it has not loaded yet or
    /// its last load failed.
    /// </summary>
    private readonly ConcurrentDictionary<int, Schema> _schemas = new();
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private readonly IServiceScopeFactory _scopes;
    private readonly LanverelContentTypesCache _contentTypesCache;
    private readonly LanverelSchemaLogger _schemaLogger;

    public LanverelInitState(IServiceScopeFactory scopes, LanverelContentTypesCache contentTypesCache, LanverelSchemaLogger schemaLogger)
    {
        _scopes = scopes;
        _contentTypesCache = contentTypesCache;
        _schemaLogger = schemaLogger;
    }

    public async Task<InitResult> EnsureInitializedAsync(int connectionId)
    {
        // Once a schema is stored, calls return it without waiting on the gate.
        if (_schemas.TryGetValue(connectionId, out var ready))
            return ready.Result;
        await _loadGate.WaitAsync();
        try
        {
            // Checked again inside the gate, because another caller may have finished loading this
            // connection while this one waited.
            if (_schemas.TryGetValue(connectionId, out ready))
                return ready.Result;
            // The scope supplies a scoped repository and its DbContext to this singleton for the
            // lookup.
            using var scope = _scopes.CreateScope();
            var connection = await scope.ServiceProvider.GetRequiredService<ILanverelRepository>().GetConnectionById(connectionId);
            if (connection == null)
                return new InitResult { Message = "Connection not found" };
            // The importer's calls return their results directly, so the whole load runs on a
            // thread pool thread.
            var schema = await Task.Run(() => Load(connectionId, new BaseODataImporter(connection.Url, connection.AccessKey)));
            // The schema is stored only after Load has built it fully, so readers never see a
            // half-built one.
            _schemas[connectionId] = schema;
            return schema.Result;
        }
        catch (Exception ex)
        {
            // A failed read is not kept, so the next call tries again.
            _schemaLogger.LogException("ensure-initialized-failed", ex, "connectionId=" + connectionId);
            return new InitResult { Message = ex.Message };
        }
        finally
        {
            _loadGate.Release();
        }
    }

    public List<object>? GetCachedSites(int connectionId) => _schemas.TryGetValue(connectionId, out var s) ? s.Sites : null;

    public List<object>? GetCachedNodesForSite(int connectionId, string siteId) =>
        _schemas.TryGetValue(connectionId, out var s) && s.NodesBySite.TryGetValue(siteId, out var nodes) ? nodes : null;

    public List<object>? GetCachedProviders(int connectionId, string moduleName, int moduleIndex)
    {
        var module = ModuleAt(connectionId, moduleIndex);
        // The name in the node id must match the module at that index, so an id that points at a
        // different module returns null.
        if (module == null || !string.Equals(Name(module.DataSource), moduleName, StringComparison.Ordinal))
            return null;
        return LanverelSchemaLoader.Links(module.DataSource).Select(l => (object)new
        {
            // Example: provider NewsProvider of the module at index 4 gets the id
            // "provider:4:NewsProvider".
            id = $"provider:{moduleIndex}:{l["ProviderName"]}",
            name = l["ProviderTitle"]?.ToString() ?? l["ProviderName"]?.ToString(),
            type = "provider",
            providerName = l["ProviderName"]?.ToString(),
            dataSourceName = l["DataSourceName"]?.ToString(),
            siteId = module.SiteId,
            moduleId = module.DataSource["ModuleId"]?.ToString(),
            hasChildren = false
        }).ToList();
    }

    /// <summary>The data source of a module node, or of a provider node's link; null for other nodes.</summary>
    public string? ResolveDataSourceName(int connectionId, string nodeId)
    {
        // At most three parts keep any colons of a provider name in the last part:
        // "provider:4:My:Prov" gives provider, 4, "My:Prov", while "module:News:4" puts the index
        // third.
        var parts = (nodeId ?? "").Split(':', 3);
        // A malformed id, an index that is not a number or an index outside the loaded modules
        // returns null.
        if (parts.Length < 3 || !int.TryParse(parts[parts[0] == "module" ? 2 : 1], out int index) || ModuleAt(connectionId, index) is not Module module)
            return null;
        if (parts[0] == "module")
            return LanverelSchemaLoader.DataSourceName(module.DataSource);
        if (parts[0] != "provider")
            return null;
        var link = LanverelSchemaLoader.Links(module.DataSource).FirstOrDefault(l => string.Equals(l["ProviderName"]?.ToString(), parts[2], StringComparison.Ordinal));
        // Falls back to the module's own data source when no link has that provider name or the
        // link has no data source name.
        return link?["DataSourceName"]?.ToString() ?? LanverelSchemaLoader.DataSourceName(module.DataSource);
    }

    public void Clear(int connectionId) => _schemas.TryRemove(connectionId, out _);

    private Schema Load(int connectionId, BaseODataImporter caller)
    {
        var schema = new Schema();
        var typesByDataSource = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        // A reply without an Items array gives no sites.
        foreach (var site in JObject.Parse(caller.GetRemoteServerInfo())["Items"] as JArray ?? new JArray())
        {
            string siteId = site["Id"]?.ToString() ?? "";
            schema.Sites.Add(new { id = siteId, name = site["Name"]?.ToString(), type = "site", hasChildren = true });
            var nodes = schema.NodesBySite[siteId] = new List<object>();
            foreach (var ds in LanverelSchemaLoader.DataSources(caller.GetLanverelModulesForSite(siteId)))
            {
                // The index counts modules across all sites, so it is unique within the
                // connection.
                int index = schema.Modules.Count;
                schema.Modules.Add(new Module { SiteId = siteId, DataSource = ds });
                string dataSourceName = LanverelSchemaLoader.DataSourceName(ds);
                nodes.Add(new
                {
                    id = $"module:{Name(ds)}:{index}",
                    name = ds["Title"]?.ToString() ?? Name(ds),
                    type = "module",
                    siteId,
                    moduleId = ds["ModuleId"]?.ToString(),
                    dataSourceName,
                    hasChildren = LanverelSchemaLoader.Links(ds).Any()
                });
                // Content types are read once per data source name, ignoring case; a later module
                // with the same data source only adds its node.
                if (typesByDataSource.ContainsKey(dataSourceName))
                    continue;
                var types = typesByDataSource[dataSourceName] = LanverelSchemaLoader.LoadContentTypes(caller, ds, _schemaLogger);
                // An empty type list is cached under no alias but still counts toward
                // ModulesCount.
                if (types.Count == 0)
                    continue;
                // The same list object is stored under every alias the loader builds.
                foreach (var alias in LanverelSchemaLoader.BuildModuleCacheAliases(dataSourceName, dataSourceName, ds["Title"]?.ToString(), types))
                    _contentTypesCache.SetByModule(connectionId, alias, types);
            }
        }
        schema.Result = new InitResult
        {
            Success = true,
            Message = "Initialized",
            SitesCount = schema.Sites.Count,
            ModulesCount = typesByDataSource.Count,
            ContentTypesCount = typesByDataSource.Values.Sum(t => t.Count)
        };
        return schema;
    }

    /// <summary>
    /// Returns null when the connection has no schema or the index is out of range.
    /// </summary>
    private Module? ModuleAt(int connectionId, int index) =>
        _schemas.TryGetValue(connectionId, out var s) && index >= 0 && index < s.Modules.Count ? s.Modules[index] : null;

    /// <summary>
    /// Falls back to Title, then to an empty string.
    /// </summary>
    private static string Name(JObject dataSource) => dataSource["Name"]?.ToString() ?? dataSource["Title"]?.ToString() ?? "";
}
