/*
 * Stores Lanverel connections, import mappings and import mapping templates in the SQLite
 * database. Each save updates the stored row found by id, or adds a row when the id is zero or
 * less. The save methods differ on an unknown positive id: a connection is added, a mapping save
 * returns false and a template save throws. Mapping saves check the payload first and store
 * template assignments as JSON on the mapping. Every write ends in SaveAsync, which holds the
 * process-wide write lock.
 */
using ChameleonRenderer.Data;
using ChameleonRenderer.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ChameleonRenderer.Repositories;

public class LanverelRepository : ILanverelRepository
{
    private readonly ApplicationDbContext _db;

    public LanverelRepository(ApplicationDbContext db)
    {
        _db = db;
    }

    public Task<List<LanverelConnection>> GetConnections() => _db.LanverelConnections.OrderBy(c => c.Id).ToListAsync();

    public async Task<LanverelConnection?> GetConnectionById(int id) => await _db.LanverelConnections.FindAsync(id);

    public async Task UpdateConnection(LanverelConnection connection)
    {
        // An id of zero or less skips the lookup; either way, a missing row leads to an insert.
        var existing = connection.Id > 0 ? await _db.LanverelConnections.FindAsync(connection.Id) : null;
        if (existing == null)
        {
            // Resetting Id lets the database assign a new key instead of taking the unknown one
            // that was sent.
            connection.Id = 0;
            connection.CreatedAt = DateTime.Now;
            _db.LanverelConnections.Add(connection);
        }
        else
        {
            existing.Name = connection.Name;
            existing.Url = connection.Url;
            // The connection list does not return keys, so an update without one keeps the stored key.
            if (!string.IsNullOrEmpty(connection.AccessKey))
                existing.AccessKey = connection.AccessKey;
            // The caller's object gets the same timestamps as the stored row, so it reflects what
            // was saved.
            existing.ModifiedAt = connection.ModifiedAt = DateTime.Now;
            connection.CreatedAt = existing.CreatedAt;
        }
        await SaveAsync();
    }

    public async Task<bool> DeleteConnection(LanverelConnection connection)
    {
        var existing = await _db.LanverelConnections.FindAsync(connection.Id);
        if (existing == null)
            return false;
        _db.LanverelConnections.Remove(existing);
        await SaveAsync();
        return true;
    }

    public async Task<ChameleonMapping?> GetMappingByIdAsync(int id) => await _db.ChameleonMappings.FindAsync(id);

    public async Task<bool> SaveMapping(ChameleonMappingSavePayload payload)
    {
        var mapping = payload?.Mapping;
        // A payload with no mapping, a blank name, a connection id of zero or less or a blank node
        // id is rejected before any database work.
        if (mapping == null || string.IsNullOrWhiteSpace(mapping.Name) || mapping.ConnectionId <= 0 || string.IsNullOrWhiteSpace(mapping.NodeId))
            return false;
        // A template plan names a template of the same source connection for each source type.
        var assignments = payload!.TemplateAssignments;
        if (assignments != null)
        {
            // Example: {"Article": 3, "News": 3, "Page": 5} gives distinct ids [3, 5], and both
            // must be templates of the mapping's source connection, so a count other than 2
            // rejects the save; an empty dictionary or a blank type name also rejects it.
            if (assignments.Count == 0 || assignments.Keys.Any(string.IsNullOrWhiteSpace))
                return false;
            var templateIds = assignments.Values.Distinct().ToList();
            var found = await _db.ImportMappingTemplates.CountAsync(t => templateIds.Contains(t.Id) && t.ConnectionId == mapping.ConnectionId);
            if (found != templateIds.Count)
                return false;
        }
        // With no assignments the JSON becomes null, so on update a template plan turns back into
        // a classic one.
        mapping.TemplateAssignmentsJSON = assignments == null ? null : JsonConvert.SerializeObject(assignments);

        if (mapping.Id > 0)
        {
            var existing = await _db.ChameleonMappings.FindAsync(mapping.Id);
            if (existing == null)
                return false;
            // SetValues copies every property of the sent mapping onto the tracked row, so fields
            // the client leaves null are saved as null.
            _db.Entry(existing).CurrentValues.SetValues(mapping);
        }
        else
        {
            _db.ChameleonMappings.Add(mapping);
        }
        await SaveAsync();
        return true;
    }

    public Task<List<ChameleonMapping>> GetMappings(int connectionId, string? nodeId)
    {
        IQueryable<ChameleonMapping> query = _db.ChameleonMappings;
        // A connection id of zero or less and a blank node id each drop their filter; with both
        // absent, every mapping is returned.
        if (connectionId > 0)
            query = query.Where(m => m.ConnectionId == connectionId);
        if (!string.IsNullOrWhiteSpace(nodeId))
            query = query.Where(m => m.NodeId == nodeId);
        return query.OrderBy(m => m.Id).ToListAsync();
    }

    public async Task<bool> DeleteMapping(int mappingId)
    {
        var existing = await _db.ChameleonMappings.FindAsync(mappingId);
        if (existing == null)
            return false;
        _db.ChameleonMappings.Remove(existing);
        await SaveAsync();
        return true;
    }

    public Task<List<ImportMappingTemplate>> GetImportMappingTemplatesAsync(int sourceConnectionId) =>
        _db.ImportMappingTemplates.Where(t => t.ConnectionId == sourceConnectionId).OrderBy(t => t.Name).ToListAsync();

    public async Task<ImportMappingTemplate?> GetImportMappingTemplateByIdAsync(int id) => await _db.ImportMappingTemplates.FindAsync(id);

    public async Task<int> SaveImportMappingTemplateAsync(ImportMappingTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new ArgumentException("Template name is required.");
        if (template.ConnectionId <= 0)
            throw new ArgumentException("Template source connection is required.");
        // An unknown positive id throws instead of adding a new template.
        if (template.Id > 0)
        {
            var existing = await _db.ImportMappingTemplates.FindAsync(template.Id)
                ?? throw new KeyNotFoundException("Template " + template.Id + " was not found.");
            _db.Entry(existing).CurrentValues.SetValues(template);
        }
        else
        {
            _db.ImportMappingTemplates.Add(template);
        }
        await SaveAsync();
        // After an add, SaveChanges has set the database-generated key on the template.
        return template.Id;
    }

    /// <summary>
    /// Every write in this class saves through here, so each one takes the shared write lock.
    /// </summary>
    private async Task SaveAsync()
    {
        using (await ChameleonDbWriteLock.EnterAsync())
            await _db.SaveChangesAsync();
    }
}
