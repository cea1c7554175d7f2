using ChameleonRenderer.Models;

namespace ChameleonRenderer.Repositories;

/// <summary>Target (Lanverel) connections, import mappings and import mapping templates.</summary>
public interface ILanverelRepository
{
    Task<List<LanverelConnection>> GetConnections();
    Task<LanverelConnection?> GetConnectionById(int id);
    /// <summary>Saves the connection; one with an unknown id is added.</summary>
    Task UpdateConnection(LanverelConnection connection);
    Task<bool> DeleteConnection(LanverelConnection connection);

    Task<ChameleonMapping?> GetMappingByIdAsync(int id);
    /// <summary>False when the name, connection, node or template assignments are missing or wrong.</summary>
    Task<bool> SaveMapping(ChameleonMappingSavePayload payload);
    Task<List<ChameleonMapping>> GetMappings(int connectionId, string? nodeId);
    Task<bool> DeleteMapping(int mappingId);

    Task<List<ImportMappingTemplate>> GetImportMappingTemplatesAsync(int sourceConnectionId);
    Task<ImportMappingTemplate?> GetImportMappingTemplateByIdAsync(int id);
    Task<int> SaveImportMappingTemplateAsync(ImportMappingTemplate template);
}
