/*
 * Registers this module's services into the module's service collection when InitializeAsync runs.
 * It adds a request-aware tenant context, a PostgreSQL-backed DbContext, a clock, a handler
 * registry, an audit writer, an action runner and the submission lifecycle service. The lifecycle
 * service consumes the runner, the audit writer, the DbContext and the clock. Services added with
 * TryAdd defer to an earlier registration of the same service type. The tenant context and
 * DbContext use plain Add calls, so they are appended whatever was registered before.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Runtime;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms;

public class DynamicFormsModule : IAppModule
{
    public string Name { get; set; } = "DynamicForms";
    public bool Enabled { get; set; } = true;
    public string DisplayName => "Dynamic Forms";
    public string Icon { get; set; } = "dynamic_form";
    public Version Version => new Version(1, 0, 0);
    public string Description => "Multi-tenant declarative forms with idempotent action handlers.";
    /// <summary>
    /// Each read of these expression-bodied list properties builds a new list, so a caller that
    /// modifies the returned list changes nothing on the module.
    /// </summary>
    public List<string> Dependencies => new() { "MelnoLia.Auth.Core" };
    public bool IsPlatformAdminOnly => false;
    public List<ModuleEndPoint> EndPoints => new();
    public List<ModuleWidget> Widgets => new();
    public IModuleSearchProvider? SearchProvider => null;
    public IModuleTest? Tests => null;

    public Task InitializeAsync(ModuleContext context)
    {
        context.ModuleServices.AddHttpContextAccessor();
        context.ModuleServices.AddScoped<IDynamicFormsTenantContext, DynamicFormsTenantContext>();

        context.ModuleServices.AddDbContext<DynamicFormsDbContext>((sp, options) =>
        {
            // The connection string is read inside the options callback, so it is looked up
            // whenever options are built for a new scope rather than once at registration.
            var connectionString = context.Configuration.GetConnectionString("DefaultConnection");
            // Migration history is kept in this module's own schema, keeping its applied
            // migrations apart from other contexts that share the same database.
            options.UseNpgsql(connectionString, npgsql =>
                npgsql.MigrationsHistoryTable("__EFMigrationsHistory", "melnolia_dynamicforms"));
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Core runtime services. Host can override by registering its own type
        // before calling this InitializeAsync (TryAdd* keeps first registration).
        context.ModuleServices.TryAddSingleton(TimeProvider.System);
        context.ModuleServices.TryAddScoped<TenantOverrideAccessor>();

        // Handler registry: aggregates every FormActionHandlerRegistration in the
        // container into one registry.
        context.ModuleServices.TryAddSingleton(sp =>
        {
            // Built once, on first resolution of the singleton, from every
            // FormActionHandlerRegistration the container holds, in the order they are enumerated.
            var registry = new FormActionHandlerRegistry();
            foreach (var registration in sp.GetServices<FormActionHandlerRegistration>())
                registry.Register(registration.Key, registration.ImplementationType);
            return registry;
        });

        context.ModuleServices.TryAddScoped<IFormSubmissionAuditWriter, FormSubmissionAuditWriter>();
        context.ModuleServices.TryAddScoped<IFormActionRunner, FormActionRunner>();

        // Fallback lifecycle service; a host may register its own beforehand.
        context.ModuleServices.TryAddScoped<IFormSubmissionLifecycleService, FormSubmissionLifecycleService>();

        return Task.CompletedTask;
    }

    public Task DisposeAsync() => Task.CompletedTask;
}
