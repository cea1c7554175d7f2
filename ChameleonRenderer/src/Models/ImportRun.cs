namespace ChameleonRenderer.Models;

/// <summary>One run of an import; a running import reports its counts in LastReportedOn.</summary>
public class ImportRun
{
    public int Id { get; set; }
    public int? MappingId { get; set; }
    public string? Name { get; set; }
    public DateTime StartedOn { get; set; }
    public DateTime? LastReportedOn { get; set; }
    public DateTime? EndedOn { get; set; }
    public bool IsRunning { get; set; }
    public int ProcessedItems { get; set; }
    public int? TotalItems { get; set; }
}
