/*
 * Serves a GET endpoint that returns a snapshot of active long-running operations together with
 * the imports the database reports as running, plus optional per-mapping statuses. Stale-run
 * recovery is requested first, then running imports are loaded newest first and mirrored into the
 * in-memory registry. Each run is mirrored under a run-level operation id and, when it has a
 * positive mapping id, under a mapping-level id as well. The registry is read only after this
 * sync, so its listing carries the database progress counts.
 */
using ChameleonRenderer.Models;
using ChameleonRenderer.Repositories;
using ChameleonRenderer.Services;
using Microsoft.AspNetCore.Mvc;

namespace ChameleonRenderer.Controllers
{
    /// <summary>
    /// Live snapshot of importers + import mappings still running (in-memory + DB cross-check).
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class OperationsController : ControllerBase
    {
        private readonly LongRunningOperationRegistry _registry;
        private readonly IImportRepository _importRepository;

        public OperationsController(LongRunningOperationRegistry registry, IImportRepository importRepository)
        {
            _registry = registry;
            _importRepository = importRepository;
        }

        [HttpGet]
        [Route("GetSnapshot")]
        public async Task<ActionResult<OperationsSnapshotDto>> GetSnapshot([FromQuery] string? mappingIds = null)
        {
            // Called before the running list is read, so whatever it changes shows up in that list
            // and in the registry sync.
            await _importRepository.RecoverStaleRunningImportsAsync();
            var dbRunning = await _importRepository.GetRunningImportsAsync();
            var runningList = dbRunning.OrderByDescending(i => i.StartedOn).ToList();
            // Must precede the GetActive call below, or the snapshot would list registry entries
            // without the latest database counts.
            SyncImportOperationsFromDb(runningList);

            var snapshot = new OperationsSnapshotDto
            {
                Operations = _registry.GetActive().ToList(),
                RunningImports = runningList
            };

            if (!string.IsNullOrWhiteSpace(mappingIds))
            {
                // Example: "3, ,x,7" yields "3", "x" and "7"; "x" fails parsing and is skipped,
                // and a repeated id just overwrites its own key.
                foreach (var part in mappingIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (int.TryParse(part, out var mappingId) && mappingId > 0)
                    {
                        // A missing status becomes IsRunning = false, so every valid requested id
                        // gets an entry.
                        var status = await _importRepository.GetImportMappingStatusAsync(mappingId)
                            ?? new ImportMappingStatusDto { IsRunning = false };
                        snapshot.MappingStatuses[mappingId] = status;
                    }
                }
            }

            return Ok(snapshot);
        }

        private void SyncImportOperationsFromDb(IReadOnlyList<ImportRun> running)
        {
            foreach (var run in running)
            {
                // Runs without a positive id get no registry entry.
                if (run.Id <= 0)
                    continue;

                var operationId = LongRunningOperationIds.ImportRun(run.Id);
                var meta = new Dictionary<string, object?>
                {
                    ["runId"] = run.Id,
                    ["mappingId"] = run.MappingId.GetValueOrDefault() > 0 ? run.MappingId : null,
                    ["name"] = run.Name,
                };

                // Begin runs only for a new entry, while Update runs on every snapshot to refresh
                // the counts and merge the metadata.
                if (_registry.Get(operationId) is null)
                {
                    _registry.Begin(operationId, "Import", "Import running…", run.Name, meta);
                }

                _registry.Update(
                    operationId,
                    message: "Import running…",
                    current: run.ProcessedItems,
                    total: run.TotalItems,
                    metadataMerge: meta);

                if (run.MappingId.HasValue && run.MappingId.Value > 0)
                {
                    // The mapping-level entry carries the same counts, so progress can also be
                    // found by mapping id.
                    var mappingOpId = LongRunningOperationIds.ImportMapping(run.MappingId.Value);
                    if (_registry.Get(mappingOpId) is null)
                    {
                        _registry.Begin(mappingOpId, "Import", "Import running…", run.Name, meta);
                    }

                    _registry.Update(mappingOpId, message: null, current: run.ProcessedItems, total: run.TotalItems, metadataMerge: meta);
                }
            }
        }
    }
}
