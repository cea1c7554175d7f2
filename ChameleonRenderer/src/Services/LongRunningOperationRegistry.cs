/*
 * Tracks long-running operations by id in a concurrent dictionary so their progress can be polled.
 * Begin creates or replaces an entry. Update, Complete and Fail change that same object in place
 * under one lock, and they silently ignore ids that Begin has not registered. GetActive prunes
 * finished entries whose last update is older than the retention window, then returns the rest in
 * start order. Readers get the live DTO instances, so a caller can see fields change after it has
 * received them.
 */
using System.Collections.Concurrent;
using ChameleonRenderer.Models;

namespace ChameleonRenderer.Services;

/// <summary>
/// In-memory tracker for long Lanverel upload / publish phases. Used so the dashboard can show progress
/// even when the originating HTTP response is slow or missed.
/// </summary>
public sealed class LongRunningOperationRegistry
{
    /// <summary>
    /// Keys compare ordinally, so ids that differ only in case are separate operations.
    /// </summary>
    private readonly ConcurrentDictionary<string, LongRunningOperationDto> _ops = new(StringComparer.Ordinal);
    /// <summary>
    /// Only writers take this lock, so read paths can see an entry part-way through an update.
    /// </summary>
    private readonly object _mutationLock = new();

    /// <summary>Keep finished rows visible briefly so UI polling can observe completion.</summary>
    private static readonly TimeSpan CompletedRetention = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Entries that are not "Running" are removed once their last update is more than 8 seconds
    /// old. For example, an entry completed at t is returned by a poll at t+5s and removed by a
    /// poll at t+9s. The Where clause applies the same test to whatever remains after the removal
    /// pass.
    /// </summary>
    public IReadOnlyList<LongRunningOperationDto> GetActive()
    {
        var now = DateTime.UtcNow;
        foreach (var pair in _ops)
        {
            var o = pair.Value;
            if (o.Status != "Running" && (now - o.LastUpdatedAtUtc) > CompletedRetention)
                _ops.TryRemove(pair.Key, out _);
        }

        return _ops.Values
            .Where(o => o.Status == "Running" || (now - o.LastUpdatedAtUtc) <= CompletedRetention)
            .OrderBy(o => o.StartedAtUtc)
            .ToList();
    }

    public LongRunningOperationDto? Get(string id) => _ops.TryGetValue(id, out var o) ? o : null;

    public LongRunningOperationDto Begin(string id, string kind, string message, string? detail = null,
        Dictionary<string, object>? metadata = null)
    {
        lock (_mutationLock)
        {
            var now = DateTime.UtcNow;
            var e = new LongRunningOperationDto
            {
                Id = id,
                Kind = kind,
                Status = "Running",
                Message = message,
                Detail = detail,
                StartedAtUtc = now,
                LastUpdatedAtUtc = now,
                Metadata = metadata ?? new()
            };
            // An existing id is overwritten, which resets its status to Running and restarts its
            // timestamps.
            _ops[id] = e;
            return e;
        }
    }

    public void Update(string id, string? message = null, string? detail = null, int? current = null, int? total = null,
        Dictionary<string, object>? metadataMerge = null)
    {
        lock (_mutationLock)
        {
            if (!_ops.TryGetValue(id, out var e))
                return;
            if (message != null)
                e.Message = message;
            if (detail != null)
                e.Detail = detail;
            if (current != null)
                e.Current = current;
            if (total != null)
                e.Total = total;
            if (metadataMerge != null)
            {
                // Merged keys overwrite existing keys with the same name, and keys not in the
                // merge are kept.
                e.Metadata ??= new();
                foreach (var kv in metadataMerge)
                    e.Metadata[kv.Key] = kv.Value;
            }

            // Every accepted update refreshes this timestamp, so updating a finished entry
            // restarts its 8-second retention window.
            e.LastUpdatedAtUtc = DateTime.UtcNow;
        }
    }

    public void Complete(string id, string? message = null)
    {
        lock (_mutationLock)
        {
            if (!_ops.TryGetValue(id, out var e))
                return;
            e.Status = "Completed";
            if (message != null)
                e.Message = message;
            e.LastUpdatedAtUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Unlike Complete, Fail always replaces the message.
    /// </summary>
    public void Fail(string id, string message, string? detail = null)
    {
        lock (_mutationLock)
        {
            if (!_ops.TryGetValue(id, out var e))
                return;
            e.Status = "Failed";
            e.Message = message;
            if (detail != null)
                e.Detail = detail;
            e.LastUpdatedAtUtc = DateTime.UtcNow;
        }
    }

    public void Remove(string id)
    {
        lock (_mutationLock)
        {
            // Removing an id that is not present does nothing.
            _ops.TryRemove(id, out _);
        }
    }
}
