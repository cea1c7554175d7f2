/*
 * Reads and repairs import run records in the SQLite database, and finds which source types sit
 * under a source node. Stale recovery ends runs that stopped reporting. Status lookup picks a
 * mapping's newest run. Type discovery walks the source repository's item tree in memory, without
 * the database.
 */
using ChameleonRenderer.Data;
using ChameleonRenderer.Models;
using Microsoft.EntityFrameworkCore;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace ChameleonRenderer.Repositories;

public class ImportRepository : IImportRepository
{
    /// <summary>A running import that has not reported for this long is taken as stopped.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    private readonly ApplicationDbContext _db;

    public ImportRepository(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>A template plan imports each source type with the template assigned to it.</summary>
    public static bool IsTemplatePlan(ChameleonMapping mapping) => !string.IsNullOrWhiteSpace(mapping.TemplateAssignmentsJSON);

    public async Task<int> RecoverStaleRunningImportsAsync()
    {
        // Example: with StaleAfter at ten minutes and the time now 12:00 UTC, a run that last
        // reported at 11:49 is ended and one at 11:51 is kept; a run that never reported is judged
        // by when it started.
        var cutoff = DateTime.UtcNow - StaleAfter;
        var stale = await _db.ImportRuns.Where(r => r.IsRunning && (r.LastReportedOn ?? r.StartedOn) < cutoff).ToListAsync();
        if (stale.Count == 0)
            return 0;
        foreach (var run in stale)
        {
            run.IsRunning = false;
            run.EndedOn = DateTime.UtcNow;
        }
        // The save takes the shared write lock, so it does not overlap other saves that use the
        // lock.
        using (await ChameleonDbWriteLock.EnterAsync())
            await _db.SaveChangesAsync();
        return stale.Count;
    }

    public Task<List<ImportRun>> GetRunningImportsAsync() => _db.ImportRuns.Where(r => r.IsRunning).ToListAsync();

    public async Task<ImportMappingStatusDto?> GetImportMappingStatusAsync(int mappingId)
    {
        // The newest StartedOn wins, and the larger Id breaks a tie between runs started at the
        // same moment.
        var run = await _db.ImportRuns.Where(r => r.MappingId == mappingId)
            .OrderByDescending(r => r.StartedOn).ThenByDescending(r => r.Id).FirstOrDefaultAsync();
        return run == null ? null : new ImportMappingStatusDto
        {
            IsRunning = run.IsRunning,
            LastRunId = run.Id,
            StartedOn = run.StartedOn,
            EndedOn = run.EndedOn,
            ProcessedItems = run.ProcessedItems,
            TotalItems = run.TotalItems
        };
    }

    public List<SourceTypeCount> DiscoverDistinctSourceTypesUnderNode(string nodeId, string childrenSelection, string platform, IBaseRepository repo)
    {
        // Groups every item that has a parent by its parent id, ignoring case, so each level of
        // the walk is one lookup; an id with no children gives an empty group.
        var byParent = (repo.AllItems ?? new List<BaseModel>()).Where(i => i.ParentId != null).ToLookup(i => i.ParentId, StringComparer.OrdinalIgnoreCase);
        var found = new List<BaseModel>();
        var parents = new Queue<string>(new[] { nodeId });
        // "Immediate" takes the node's direct children; otherwise the walk goes down to every descendant.
        bool deep = !string.Equals(childrenSelection, "Immediate", StringComparison.OrdinalIgnoreCase);
        while (parents.Count > 0)
        {
            foreach (var child in byParent[parents.Dequeue()])
            {
                found.Add(child);
                // A child whose id equals the start node's is counted but not walked again; a
                // child without an id has nothing to walk.
                if (deep && !string.IsNullOrEmpty(child.Id) && !string.Equals(child.Id, nodeId, StringComparison.OrdinalIgnoreCase))
                    parents.Enqueue(child.Id);
            }
        }
        // Items without a TemplateName are dropped, and the rest are counted per name ignoring
        // case and sorted, e.g. Article, article, News gives Article 2 and News 1.
        return found.Where(i => !string.IsNullOrWhiteSpace(i.TemplateName))
            .GroupBy(i => i.TemplateName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SourceTypeCount(g.Key, g.Count()))
            .OrderBy(t => t.SourceType, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
