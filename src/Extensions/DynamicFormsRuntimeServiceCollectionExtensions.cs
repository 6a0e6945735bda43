using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Runtime;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms.Extensions;

/// <summary>
/// Additive DI helpers for the consumer side of DynamicForms.
/// Consumers of the submission/actions runtime call
/// <see cref="AddDynamicFormsRuntime"/> from
/// their <c>Program.cs</c> + then use the handler-registration
/// helpers to plug in their custom action implementations.
/// </summary>
public static class DynamicFormsRuntimeServiceCollectionExtensions
{
    /// <summary>
    /// Registers the DynamicForms submission/actions runtime
    /// services + the <see cref="FormActionReconciler"/>
    /// <see cref="BackgroundService"/>. Handler DI is added by
    /// calling <see cref="AddFormActionHandlersFromAssemblies"/>
    /// once per handler-bearing assembly.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configureOptions">Optional override for
    /// <see cref="FormActionRuntimeOptions"/>.</param>
    public static IServiceCollection AddDynamicFormsRuntime(
        this IServiceCollection services,
        Action<FormActionRuntimeOptions>? configureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var optionsBuilder = services.AddOptions<FormActionRuntimeOptions>();
        if (configureOptions is not null)
        {
            optionsBuilder.Configure(configureOptions);
        }

        // BCL TimeProvider. Consumers override via
        // TryAddSingleton BEFORE calling AddDynamicFormsRuntime
        // to inject a fake clock for tests.
        services.TryAddSingleton(TimeProvider.System);

        // TenantOverrideAccessor — scoped so each request/job
        // gets its own instance.
        services.TryAddScoped<TenantOverrideAccessor>();

        // Handler registry — singleton over a snapshot of every
        // FormActionHandlerRegistration published via
        // AddFormActionHandlersFromAssemblies. Built lazily on
        // first resolution.
        services.TryAddSingleton(sp =>
        {
            // Registrations are read once, on first resolution, so handlers added after the
            // registry is built are not seen.
            var registry = new FormActionHandlerRegistry();
            foreach (var registration in sp.GetServices<FormActionHandlerRegistration>())
            {
                // Registrations are visited in the order they were added; what happens on a
                // duplicate key is decided by Register.
                registry.Register(registration.Key, registration.ImplementationType);
            }
            return registry;
        });

        // TryAdd lets a consumer who registers their own implementation first replace each of
        // these services.
        services.TryAddScoped<IFormSubmissionAuditWriter, FormSubmissionAuditWriter>();
        services.TryAddScoped<IFormActionRunner, FormActionRunner>();
        services.TryAddScoped<IFormSubmissionLifecycleService, FormSubmissionLifecycleService>();

        // AddHostedService is not a TryAdd, so calling this method twice registers the reconciler
        // twice.
        services.AddHostedService<FormActionReconciler>();

        return services;
    }

    /// <summary>
    /// Scans the supplied assemblies' types for
    /// <see cref="IFormActionHandler"/> implementations that
    /// carry a <see cref="FormActionHandlerAttribute"/> and
    /// wires them into DI: the concrete implementation type is
    /// registered <see cref="ServiceLifetime.Scoped"/>
    /// plus a singleton
    /// <see cref="FormActionHandlerRegistration"/> marker the
    /// <see cref="FormActionHandlerRegistry"/> collects.
    /// </summary>
    public static IServiceCollection AddFormActionHandlersFromAssemblies(
        this IServiceCollection services,
        params Assembly[] assemblies)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assemblies);

        foreach (var assembly in assemblies)
        {
            // GetTypes throws ReflectionTypeLoadException if any type in the assembly fails to
            // load, and that aborts the whole scan.
            foreach (var type in assembly.GetTypes())
            {
                // Only concrete classes that implement IFormActionHandler and carry the attribute
                // are registered; anything else is skipped without an error.
                if (type.IsAbstract || type.IsInterface)
                {
                    continue;
                }
                if (!typeof(IFormActionHandler).IsAssignableFrom(type))
                {
                    continue;
                }
                var attribute = type.GetCustomAttribute<FormActionHandlerAttribute>();
                if (attribute is null)
                {
                    continue;
                }

                // TryAddScoped means a type already registered keeps its original lifetime, but a
                // new registration marker is added on every scan.
                services.TryAddScoped(type);
                // Scanning the same assembly twice therefore yields duplicate registrations with
                // the same key and type.
                services.AddSingleton(new FormActionHandlerRegistration(attribute.Key, type));
            }
        }

        return services;
    }

    /// <summary>
    /// Convenience overload for consumer Program.cs files that
    /// want to register ONE handler type explicitly (handlers
    /// without the <see cref="FormActionHandlerAttribute"/>
    /// decoration, or per-tenant variants of a shared handler
    /// type).
    /// </summary>
    public static IServiceCollection AddFormActionHandler<THandler>(
        this IServiceCollection services,
        string handlerKey)
        where THandler : class, IFormActionHandler
    {
        ArgumentNullException.ThrowIfNull(services);
        // Whitespace-only keys are rejected here, whereas keys taken from attributes are not
        // checked in the assembly scan.
        if (string.IsNullOrWhiteSpace(handlerKey))
        {
            throw new ArgumentException("Handler key must be a non-empty string.", nameof(handlerKey));
        }

        services.TryAddScoped<THandler>();
        // Several keys can map to the same handler type, since the concrete type is registered
        // only once.
        services.AddSingleton(new FormActionHandlerRegistration(handlerKey, typeof(THandler)));
        return services;
    }
}
