using ChameleonRenderer.Models;
using Syridor.Chameleon.CustomSources;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Sharepoint;
using Syridor.Chameleon.Sitecore;
using Syridor.Chameleon.Wordpress;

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

    /// <summary>
    /// The platform's repository, loaded from the entry's connection string: a folder name under the
    /// custom sources root, or the source database's connection string.
    /// </summary>
    public Task<IBaseRepository> GetRepositoryFromConnection(SourceConnection entry)
    {
        IBaseRepository repo = (entry.PlatformType ?? "").Trim().ToLowerInvariant() switch
        {
            "customsources" => new CustomSourcesRepository(),
            "wordpress" => new WordpressRepository(),
            "sitecore" => new SitecoreRepository(),
            "sharepoint" => new SharepointRepository(),
            _ => throw new NotSupportedException("No source repository is joined for platform \"" + entry.PlatformType + "\".")
        };
        repo.ConnectionString = entry.ConnectionString;
        repo.Init();
        return Task.FromResult(repo);
    }
}
