using Syridor.Odata.Importers;
using Syridor.Odata.Importers.Models;

namespace ChameleonRenderer.Services.LanverelModuleFields;

/// <summary>What is known of the content type whose fields are wanted.</summary>
public class LanverelModuleFieldContext
{
    public string? ModuleId { get; set; }
    public string? ContentTypeId { get; set; }
    public string? FullTypeName { get; set; }
}

/// <summary>
/// Reads a content type's fields from Lanverel: from the dynamic-module type endpoint when the module and
/// content type ids are GUIDs, else (or when that gives no fields) from the module editor by full type name.
/// </summary>
public static class LanverelModuleFieldResolverRouter
{
    public static LanverelContentTypeDetailsModel Resolve(BaseODataImporter importer, LanverelModuleFieldContext context, LanverelSchemaLogger logger)
    {
        List<LanverelContentTypeField>? fields = null;
        if (Guid.TryParse(context.ModuleId, out var moduleId) && Guid.TryParse(context.ContentTypeId, out var typeId))
        {
            try
            {
                fields = importer.GetGlobalJson<LanverelContentTypeDetailsModel>(EndpointConstants.LegacyTypeInfo(moduleId.ToString(), typeId.ToString()))?.Fields;
            }
            catch (Exception ex) when (BaseODataImporter.CanUseModuleEditorFallback(context.FullTypeName))
            {
                logger.LogException("type-fields-failed", ex, $"moduleId={moduleId} contentTypeId={typeId}; trying the module editor");
            }
        }
        if ((fields == null || fields.Count == 0) && BaseODataImporter.CanUseModuleEditorFallback(context.FullTypeName))
            fields = importer.GetGlobalJson<LanverelWCFResponse<LanverelContentTypeField>>(EndpointConstants.ModuleEditorCustom(context.FullTypeName!.Trim()))?.Items;
        return new LanverelContentTypeDetailsModel { Fields = fields ?? new List<LanverelContentTypeField>() };
    }
}

public static class LanverelFieldOverviewMapper
{
    /// <summary>Every Lanverel content item has a URL name, which the type endpoints do not list; it is added so it can be mapped.</summary>
    public static void EnsureUrlNameField(List<LanverelContentTypeField> fields)
    {
        if (fields.Any(f => string.Equals(f.Name, "UrlName", StringComparison.OrdinalIgnoreCase)))
            return;
        fields.Add(new LanverelContentTypeField { Name = "UrlName", Title = "URL name", TypeName = "ShortText", TypeUIName = "Short text", DBType = "NVARCHAR" });
    }
}
