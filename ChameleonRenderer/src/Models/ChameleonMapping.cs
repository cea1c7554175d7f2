namespace ChameleonRenderer.Models;

/// <summary>What an import mapping and an import mapping template both hold: the source connection and the Lanverel target.</summary>
public abstract class ImportMappingTarget
{
    public int Id { get; set; }
    /// <summary>The source connection.</summary>
    public int ConnectionId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? MappingsJSON { get; set; }
    public int TargetServerConnectionId { get; set; }
    public string? SiteId { get; set; }
    public string? ModuleId { get; set; }
    public string? OData { get; set; }
    public string? TypeId { get; set; }
    public string? ProviderName { get; set; }
    public string? ParentId { get; set; }
    public string? LibraryMediaKind { get; set; }
    public string? PlatformType { get; set; }
    public string? Culture { get; set; }
    public string? HtmlInlineImagesLibraryProviderName { get; set; }
    public string? HtmlInlineImagesLibraryDataSourceName { get; set; }
    public string? HtmlInlineImagesParentAlbumId { get; set; }
    public string? HtmlInlineImagesParentAlbumTitle { get; set; }
    public string? HtmlInlineImagesParentEntitySet { get; set; }
}

/// <summary>An import plan for a source node.</summary>
public class ChameleonMapping : ImportMappingTarget
{
    public string? NodeId { get; set; }
    /// <summary>"Immediate" for the node's direct children, otherwise all of its descendants.</summary>
    public string? ChildrenSelection { get; set; }
    /// <summary>A template plan's source type → template id assignments, as JSON; empty for a classic plan.</summary>
    public string? TemplateAssignmentsJSON { get; set; }
}

public class ImportMappingTemplate : ImportMappingTarget
{
}

/// <summary>The SaveMapping body: the mapping and, for a template plan, the template id of each source type.</summary>
public class ChameleonMappingSavePayload
{
    public ChameleonMapping? Mapping { get; set; }
    public Dictionary<string, int>? TemplateAssignments { get; set; }
}
