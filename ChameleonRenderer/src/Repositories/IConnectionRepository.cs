/*
 * Contract for finding a configured source connection by id and building the platform repository
 * that reads its content.
 */
using ChameleonRenderer.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace ChameleonRenderer.Repositories;

/// <summary>Source platform connections and their repositories.</summary>
public interface IConnectionRepository
{
    Task<SourceConnection?> GetConnectionById(int id);
    Task<IBaseRepository> GetRepositoryFromConnection(SourceConnection entry);
}
