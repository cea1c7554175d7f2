/*
 * Data shapes for reporting work in progress. A per-mapping status is built from the mapping's
 * latest import run. A snapshot combines long-running operations, running imports and statuses
 * keyed by mapping id. Helpers build operation ids from a kind prefix, a colon and a number.
 */
namespace ChameleonRenderer.Models;

public class ImportMappingStatusDto
{
    public bool IsRunning { get; set; }
    public int? LastRunId { get; set; }
    public DateTime? StartedOn { get; set; }
    public DateTime? EndedOn { get; set; }
    public int ProcessedItems { get; set; }
    public int? TotalItems { get; set; }
}

public class OperationsSnapshotDto
{
    public List<LongRunningOperationDto> Operations { get; set; } = new();
    public List<ImportRun> RunningImports { get; set; } = new();
    public Dictionary<int, ImportMappingStatusDto> MappingStatuses { get; set; } = new();
}

public class LongRunningOperationDto
{
    public string Id { get; set; } = "";
    public string? Kind { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string? Detail { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public int? Current { get; set; }
    public int? Total { get; set; }
    public Dictionary<string, object>? Metadata { get; set; }
}

public static class LongRunningOperationIds
{
    /// <summary>
    /// For example, ImportRun(7) gives "import-run:7"; the prefix keeps ids of different kinds with
    /// the same number apart.
    /// </summary>
    public static string ImportRun(int runId) => "import-run:" + runId;
    public static string ImportMapping(int mappingId) => "import-mapping:" + mappingId;
    public static string MappingEdit(int mappingId) => "mapping-edit:" + mappingId;
}
