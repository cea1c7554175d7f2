using System.Collections.Concurrent;

namespace ChameleonRenderer.Services;

/// <summary>
/// Content types (with their fields) read from Lanverel, per connection, keyed by module alias: a module's
/// data source name, name or title. One list is usually stored under several aliases.
/// </summary>
public sealed class LanverelContentTypesCache
{
    private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, List<object>>> _byConnection = new();

    /// <summary>Every cached content type of the connection once, or null when none is cached.</summary>
    public List<object>? GetAllForConnection(int connectionId)
    {
        if (!_byConnection.TryGetValue(connectionId, out var modules) || modules.IsEmpty)
            return null;
        return modules.OrderBy(m => m.Key, StringComparer.Ordinal).SelectMany(m => m.Value)
            .Distinct(ReferenceEqualityComparer.Instance).ToList();
    }

    public void SetByModule(int connectionId, string moduleAlias, List<object> contentTypes) =>
        _byConnection.GetOrAdd(connectionId, _ => new ConcurrentDictionary<string, List<object>>(StringComparer.Ordinal))[moduleAlias] = contentTypes;

    public List<object>? GetByModule(int connectionId, string moduleAlias) =>
        _byConnection.TryGetValue(connectionId, out var modules) && modules.TryGetValue(moduleAlias, out var types) ? types : null;

    public List<object>? GetByModuleCaseInsensitive(int connectionId, string moduleAlias)
    {
        if (!_byConnection.TryGetValue(connectionId, out var modules))
            return null;
        string want = (moduleAlias ?? "").Trim();
        return GetByModule(connectionId, want)
               ?? modules.Where(m => string.Equals(m.Key, want, StringComparison.OrdinalIgnoreCase)).Select(m => m.Value).FirstOrDefault();
    }

    public void Clear(int connectionId) => _byConnection.TryRemove(connectionId, out _);
}
