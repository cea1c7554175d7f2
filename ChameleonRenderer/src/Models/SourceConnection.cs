namespace ChameleonRenderer.Models;

/// <summary>A source platform connection, from the "SourceConnections" settings.</summary>
public class SourceConnection
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? PlatformType { get; set; }
    public string? ConnectionString { get; set; }
}

/// <summary>A source type (the items' TemplateName) found under a source node, with its item count.</summary>
public record SourceTypeCount(string SourceType, int Count);
