using ChameleonRenderer.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace ChameleonRenderer.Repositories;

/// <summary>Source connections come from the "SourceConnections" settings; no API writes them.</summary>
public class ConnectionRepository : IConnectionRepository
{
    private readonly IConfiguration _configuration;

    public ConnectionRepository(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<SourceConnection?> GetConnectionById(int id) =>
        Task.FromResult(_configuration.GetSection("SourceConnections").Get<List<SourceConnection>>()?.FirstOrDefault(c => c.Id == id));

    public Task<IBaseRepository> GetRepositoryFromConnection(SourceConnection entry) =>
        throw new NotSupportedException("No source repository is joined for platform \"" + entry.PlatformType + "\".");
}
