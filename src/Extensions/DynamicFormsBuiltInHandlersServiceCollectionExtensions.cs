using Microsoft.Extensions.DependencyInjection;
using MelnoLia.DynamicForms.Handlers;

namespace MelnoLia.DynamicForms.Extensions;

/// <summary>
/// Additive DI helpers for the consumer-side wiring of
/// DynamicForms' framework handler set + its named
/// <see cref="System.Net.Http.IHttpClientFactory"/> clients.
/// </summary>
public static class DynamicFormsBuiltInHandlersServiceCollectionExtensions
{
    /// <summary>
    /// Registers every attributed handler shipped in the
    /// DynamicForms framework assembly + the named
    /// HttpClient the Webhook handler consumes. Single
    /// call wires the lot
    ///
    /// <example>
    /// <code>
    /// builder.Services.AddDynamicFormsRuntime();
    /// builder.Services.AddDynamicFormsBuiltInHandlers();
    /// </code>
    /// </example>
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>Continuation fluent surface.</returns>
    public static IServiceCollection AddDynamicFormsBuiltInHandlers(this IServiceCollection services)
    {
        // The plain AddHttpClient call only ensures IHttpClientFactory is registered; the named
        // client carries the Webhook settings.
        ArgumentNullException.ThrowIfNull(services);

        // Default named client for the Webhook handler. The
        // 120s default is generous to accommodate slow
        // receivers — the per-call timeout enforced inside
        // the handler is the more aggressive bound.
        services.AddHttpClient();
        // The per-call timeout in WebhookHandler is capped at 60s, so this 120s client timeout
        // sits above it and normally does not fire first.
        services.AddHttpClient("DynamicForms.Webhook", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(120);
        });

        // Reflection sweep over the framework assembly.
        services.AddFormActionHandlersFromAssemblies(typeof(DynamicFormsHandlerKeys).Assembly);
        return services;
    }
}
