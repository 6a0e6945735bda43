/*
 * Builds the forms module the way a host would, but on a plain service collection against a
 * PostgreSQL database of its own that is migrated at start and dropped on dispose. Outbound HTTP
 * from the three named clients goes to one FakeUpstream, and email goes to a RecordingMailSender,
 * so tests can script replies and inspect what was sent. Controllers run without a server: As
 * opens a scope, builds a DefaultHttpContext carrying the given user, publishes it through
 * IHttpContextAccessor and then creates the controller. The helper methods wrap common create,
 * submit, approve and list calls, and Body and Status unpack the ActionResult values they return.
 */
using System.Security.Claims;
using System.Text;
using MelnoLia.AMS.Models;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Controllers;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Extensions;
using MelnoLia.DynamicForms.Handlers;
using MelnoLia.DynamicForms.Runtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace MelnoLia.DynamicForms.Tests;

/// <summary>
/// The module wired as a host wires it, on a PostgreSQL database of its own, with outbound HTTP
/// answered by <see cref="Upstream"/> and mail taken by <see cref="Mail"/>.
/// </summary>
public sealed class ModuleHarness : IAsyncDisposable
{
    /// <summary>
    /// The connection comes from DYNAMICFORMS_TEST_DB when it is set, or a local server otherwise;
    /// NewDatabaseConnection swaps in a unique database name for each harness.
    /// </summary>
    private static readonly string BaseConnection =
        Environment.GetEnvironmentVariable("DYNAMICFORMS_TEST_DB")
        ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// These are fresh ids per test run, shared by every harness in the process; tests are kept
    /// apart by their separate databases, not by these values.
    /// </summary>
    public static readonly Guid TenantA = Guid.NewGuid();
    public static readonly Guid TenantB = Guid.NewGuid();

    /// <summary>
    /// Null until StartAsync assigns the built provider.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// One handler instance serves all three named HTTP clients, so Received interleaves their
    /// requests.
    /// </summary>
    public FakeUpstream Upstream { get; } = new();
    public RecordingMailSender Mail { get; } = new();

    /// <summary>
    /// The module registers its services first, then the runtime and bundled handlers, then the
    /// test doubles. The configure callback runs last, so a test can add or replace registrations
    /// before the provider is built and migrations run.
    /// </summary>
    public static async Task<ModuleHarness> StartAsync(Action<FormActionRuntimeOptions>? options = null, Action<IServiceCollection>? configure = null)
    {
        var harness = new ModuleHarness();
        var connection = NewDatabaseConnection();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = connection })
            .Build();

        var services = new ServiceCollection();
        services.AddLogging();
        await new DynamicFormsModule().InitializeAsync(new ModuleContext(services, configuration));
        services.AddDynamicFormsRuntime(options);
        services.AddDynamicFormsBuiltInHandlers();
        // Each named client gets a base address and the shared FakeUpstream as its primary
        // handler, so no request reaches a real network.
        foreach (var name in new[] { DynamicFormsHttpClientNames.DralaTec, DynamicFormsHttpClientNames.AuthServer, DynamicFormsHttpClientNames.Webhook })
        {
            services.AddHttpClient(name, c => c.BaseAddress = new Uri("http://upstream.test/"))
                .ConfigurePrimaryHttpMessageHandler(() => harness.Upstream);
        }
        // The mail sender is registered as a singleton instance, so every scope adds to the same
        // Sent list the test reads.
        services.AddSingleton<IDynamicFormsEmailSender>(harness.Mail);
        configure?.Invoke(services);
        harness.Services = services.BuildServiceProvider();

        using var scope = harness.Services.CreateScope();
        // MigrateAsync creates the uniquely named database and applies the schema, and the scope
        // is disposed before the harness is returned.
        await scope.ServiceProvider.GetRequiredService<DynamicFormsDbContext>().Database.MigrateAsync();
        return harness;
    }

    /// <summary>A connection string naming a database of its own, created when migrated.</summary>
    public static string NewDatabaseConnection() =>
        new NpgsqlConnectionStringBuilder(BaseConnection) { Database = "dynamicforms_test_" + Guid.NewGuid().ToString("N") }.ConnectionString;

    /// <summary>
    /// Builds a principal with a sub claim, an active_app claim when a tenant is given and the
    /// SuperAdmin role when asked. Passing null gives a user with no tenant claim. Because the
    /// identity has an authentication type, it counts as authenticated.
    /// </summary>
    public static ClaimsPrincipal User(Guid? tenant, bool superAdmin = false, string sub = "user-1")
    {
        var claims = new List<Claim> { new("sub", sub) };
        if (tenant is { } t) claims.Add(new Claim("active_app", t.ToString()));
        if (superAdmin) claims.Add(new Claim(ClaimTypes.Role, "SuperAdmin"));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));
    }

    /// <summary>Runs <paramref name="call"/> on a controller in a request scope of its own as <paramref name="user"/>.</summary>
    public async Task<T> As<TController, T>(ClaimsPrincipal user, Func<TController, Task<T>> call)
        where TController : ControllerBase
    {
        // The scope lasts for one call, so each controller call gets its own scoped services, like
        // a separate request.
        using var scope = Services.CreateScope();
        var http = new DefaultHttpContext { User = user, RequestServices = scope.ServiceProvider };
        // Services that read the user through IHttpContextAccessor, rather than from the
        // controller's context, see this same HttpContext.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        // ActivatorUtilities resolves the constructor arguments from the scope, so the controller
        // does not have to be registered.
        var controller = ActivatorUtilities.CreateInstance<TController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext { HttpContext = http };
        // The call is awaited here so the scope is not disposed before it completes.
        return await call(controller);
    }

    /// <summary>Reads the database with no tenant filter.</summary>
    public async Task<T> Db<T>(Func<DynamicFormsDbContext, Task<T>> query)
    {
        // Unlike As, this scope sets no HttpContext on the accessor.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DynamicFormsDbContext>();
        return await query(db).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an active form for the tenant with two fields, name at order 0 and email at order 1,
    /// which the default values in CreateSubmissionAsync fill; any actions passed are attached as
    /// given.
    /// </summary>
    public async Task<FormDefinitionDto> CreateFormAsync(Guid tenant, string key, params FormActionRequest[] actions) =>
        Body(await As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(tenant), c => c.Create(new CreateFormDefinitionRequest
        {
            Key = key,
            Title = key,
            IsActive = true,
            Fields =
            {
                new FormFieldDefinitionRequest { Key = "name", Label = "Name", Type = "text", Order = 0 },
                new FormFieldDefinitionRequest { Key = "email", Label = "Email", Type = "email", Order = 1 },
            },
            Actions = actions.ToList(),
        }, default)));

    /// <summary>
    /// When values is null it sends name and email, matching the fields CreateFormAsync defines.
    /// </summary>
    public async Task<FormSubmissionDto> CreateSubmissionAsync(Guid tenant, Guid formId, Dictionary<string, string>? values = null, string? metadataJson = null) =>
        Body(await As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(tenant), c => c.Create(new CreateFormSubmissionRequest
        {
            FormDefinitionId = formId,
            Values = values ?? new() { ["name"] = "Ada", ["email"] = "ada@example.test" },
            MetadataJson = metadataJson,
        }, default)));

    /// <summary>
    /// Returns the raw result instead of Body so that a test can check its status.
    /// </summary>
    public Task<ActionResult<FormSubmissionDto>> SubmitAsync(Guid tenant, Guid submissionId) =>
        As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(tenant), c => c.Submit(submissionId, new FormSubmissionDecisionRequest(), default));

    public Task<ActionResult<FormSubmissionDto>> ApproveAsync(Guid tenant, Guid submissionId) =>
        As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(tenant), c => c.Approve(submissionId, new FormSubmissionDecisionRequest { Note = "ok" }, default));

    public async Task<List<FormActionExecutionDto>> ExecutionsAsync(Guid tenant, Guid submissionId) =>
        Body(await As<FormSubmissionsController, ActionResult<IReadOnlyList<FormActionExecutionDto>>>(User(tenant), c => c.ListExecutions(submissionId, default))).ToList();

    /// <summary>
    /// Lists the audit event types for one submission in occurrence order, reading across tenants
    /// through IgnoreQueryFilters.
    /// </summary>
    public async Task<List<string>> AuditAsync(Guid submissionId) =>
        await Db(db => db.FormSubmissionAuditEvents.IgnoreQueryFilters()
            .Where(e => e.SubmissionId == submissionId).OrderBy(e => e.OccurredAt).Select(e => e.EventType).ToListAsync());

    /// <summary>The value of a 2xx object result; fails the test on any other result.</summary>
    public static T Body<T>(ActionResult<T> result)
    {
        // A value returned directly is set on Value. Otherwise the result must be an ObjectResult
        // with a 2xx status, where a null status counts as 200.
        if (result.Value is not null) return result.Value;
        var objectResult = Assert.IsAssignableFrom<ObjectResult>(result.Result);
        Assert.InRange(objectResult.StatusCode ?? 200, 200, 299);
        return Assert.IsAssignableFrom<T>(objectResult.Value);
    }

    /// <summary>
    /// Maps a result to its status: an ObjectResult with no status reads as 200, a ForbidResult as
    /// 403 because it carries no code, and a result holding only a Value as 0.
    /// </summary>
    public static int Status<T>(ActionResult<T> result) => result.Result switch
    {
        ObjectResult o => o.StatusCode ?? 200,
        IStatusCodeActionResult s => s.StatusCode ?? 0,
        ForbidResult => 403,
        _ => 0,
    };

    /// <summary>
    /// The database is dropped through a scope first, because that scope needs the provider that is
    /// disposed next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using (var scope = Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<DynamicFormsDbContext>().Database.EnsureDeletedAsync();
        }
        await Services.DisposeAsync();
    }
}

/// <summary>Answers outbound HTTP in tests and keeps what it was sent.</summary>
public sealed class FakeUpstream : HttpMessageHandler
{
    /// <summary>
    /// Each entry is a request with its body read as text at send time; the list is locked so that
    /// concurrent sends do not corrupt it.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Received { get; } = new();
    /// <summary>
    /// A test can replace this at any point; by default it answers 200 with an empty JSON object.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => Json(200, "{}");

    public static HttpResponseMessage Json(int status, string json) =>
        new((System.Net.HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request with no content is recorded with an empty string as its body.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Received) Received.Add((request, body));
        return Respond(request);
    }
}

/// <summary>
/// Keeps every message and returns an id from the running count, so the first send gives mail-1 and
/// the second gives mail-2.
/// </summary>
public sealed class RecordingMailSender : IDynamicFormsEmailSender
{
    public List<FormDynamicEmailMessage> Sent { get; } = new();

    public Task<FormDynamicEmailSendResult> SendAsync(FormDynamicEmailMessage message, CancellationToken cancellationToken)
    {
        Sent.Add(message);
        return Task.FromResult(new FormDynamicEmailSendResult("mail-" + Sent.Count));
    }
}
