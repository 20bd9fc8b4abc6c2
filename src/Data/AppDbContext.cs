/*
 * Maps the application's six tables for Entity Framework Core and declares their indexes.
 * AdminController reads and writes users, model endpoints and log tables through it.
 */
using Microsoft.EntityFrameworkCore;

namespace DalvaDex.Api.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<ServiceModelEndpoint> ModelEndpoints => Set<ServiceModelEndpoint>();
    public DbSet<ApiUsageLog> UsageLogs => Set<ApiUsageLog>();
    public DbSet<ServerErrorLog> ErrorLogs => Set<ServerErrorLog>();
    public DbSet<SttProviderEndpoint> SttProviderEndpoints => Set<SttProviderEndpoint>();
    public DbSet<SttUsageLog> SttUsageLogs => Set<SttUsageLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<User>()
            .HasIndex(u => u.Email)
            .IsUnique();

        // Unique ModelId backs the 409 check in AdminController.CreateEndpoint at the schema
        // level.
        modelBuilder.Entity<ServiceModelEndpoint>()
            .HasIndex(m => m.ModelId)
            .IsUnique();

        // Neither index on Name or IsDefault is unique, so duplicate names and several default
        // rows are not blocked by the schema.
        modelBuilder.Entity<SttProviderEndpoint>()
            .HasIndex(s => s.Name);

        modelBuilder.Entity<SttProviderEndpoint>()
            .HasIndex(s => s.IsDefault);
    }
}
