/*
 * Entity Framework Core context over the app's SQLite database, which Program creates at start
 * with EnsureCreated; each DbSet property below is backed by Set<T>() and maps one model class to
 * a table.
 */
using ChameleonRenderer.Models;
using Microsoft.EntityFrameworkCore;

namespace ChameleonRenderer.Data;

/// <summary>The back end's own SQLite database, created at start.</summary>
public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<LanverelConnection> LanverelConnections => Set<LanverelConnection>();
    public DbSet<ChameleonMapping> ChameleonMappings => Set<ChameleonMapping>();
    public DbSet<ImportMappingTemplate> ImportMappingTemplates => Set<ImportMappingTemplate>();
    public DbSet<ImportRun> ImportRuns => Set<ImportRun>();
    public DbSet<ImportMediaMapping> ImportMediaMappings => Set<ImportMediaMapping>();
}
