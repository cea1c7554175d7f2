using ChameleonRenderer.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace ChameleonRenderer.Repositories;

/// <summary>Import runs and what an import reads from its source.</summary>
public interface IImportRepository
{
    /// <summary>Marks running imports that stopped reporting as ended; returns how many.</summary>
    Task<int> RecoverStaleRunningImportsAsync();
    Task<List<ImportRun>> GetRunningImportsAsync();
    /// <summary>The mapping's latest run, or null when it has none.</summary>
    Task<ImportMappingStatusDto?> GetImportMappingStatusAsync(int mappingId);
    List<SourceTypeCount> DiscoverDistinctSourceTypesUnderNode(string nodeId, string childrenSelection, string platform, IBaseRepository repo);
}
