using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Data;

/// <summary>
/// Design-time factory for EF Core CLI tools (dotnet ef migrations add / update).
/// Uses the MELNOLIA_DB environment variable or falls back to localhost defaults.
/// </summary>
public class DynamicFormsDbContextDesignTimeFactory : IDesignTimeDbContextFactory<DynamicFormsDbContext>
{
    public DynamicFormsDbContext CreateDbContext(string[] args)
    {
        // Only an unset variable falls back; a set but empty value is passed to Npgsql unchanged.
        var connectionString = Environment.GetEnvironmentVariable("MELNOLIA_DB")
            ?? "Host=localhost;Port=5432;Database=melnolia_dev;Username=postgres;Password=postgres";

        var optionsBuilder = new DbContextOptionsBuilder<DynamicFormsDbContext>();
        // Keeps the migration history in this module's schema, so its applied migrations are
        // tracked separately from the default schema's history table.
        optionsBuilder.UseNpgsql(connectionString, opts =>
            opts.MigrationsHistoryTable("__EFMigrationsHistory", "melnolia_dynamicforms"));

        return new DynamicFormsDbContext(optionsBuilder.Options, NullTenantContext.Instance);
    }

    /// <summary>Null object — no tenant at design time.</summary>
    private sealed class NullTenantContext : IDynamicFormsTenantContext
    {
        public static readonly NullTenantContext Instance = new();
        public Guid? CurrentTenantId => null;
        public bool IsSuperAdmin => false;
    }
}
