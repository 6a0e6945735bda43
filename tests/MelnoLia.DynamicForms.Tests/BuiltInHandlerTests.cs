/*
 * Checks each bundled form action handler end to end through the module harness, bound to a Submit
 * trigger. RunAsync builds a fresh form with one enabled Submit action, creates a submission with
 * name and email values, submits it and returns the single execution row that results. The tests
 * then assert on that row, on the requests the fake upstream received and on what the database
 * holds afterwards. Each test starts its own harness, so upstream requests and rows do not carry
 * from one test to another, though calls within a test accumulate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Handlers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using static MelnoLia.DynamicForms.Tests.ModuleHarness;

namespace MelnoLia.DynamicForms.Tests;

/// <summary>Each bundled handler bound to Submit, run through the lifecycle as the module wires it.</summary>
public sealed class BuiltInHandlerTests
{
    /// <summary>
    /// The form name gets a fresh GUID so that several calls in one test create separate forms
    /// under TenantA; metadataJson seeds the submission's metadata so tests can check that handlers
    /// keep existing entries.
    /// </summary>
    private static async Task<FormActionExecutionDto> RunAsync(ModuleHarness h, string handlerKey, string? configJson, string name = "Ada", string? metadataJson = null)
    {
        var form = await h.CreateFormAsync(TenantA, "form-" + Guid.NewGuid().ToString("N"),
            new FormActionRequest { HandlerKey = handlerKey, Trigger = FormActionTrigger.Submit, ConfigJson = configJson, IsEnabled = true });
        var submission = await h.CreateSubmissionAsync(TenantA, form.Id, new() { ["name"] = name, ["email"] = "ada@example.test" }, metadataJson);
        await h.SubmitAsync(TenantA, submission.Id);
        // Single fails the test unless exactly one execution was recorded for the submitted
        // submission.
        return (await h.ExecutionsAsync(TenantA, submission.Id)).Single();
    }

    /// <summary>
    /// IgnoreQueryFilters reads the row regardless of any global filters on the context and returns
    /// the stored metadata text as is.
    /// </summary>
    private static Task<string?> MetadataAsync(ModuleHarness h, Guid submissionId) =>
        h.Db(db => db.FormSubmissions.IgnoreQueryFilters().Where(s => s.Id == submissionId).Select(s => s.MetadataJson).SingleAsync());

    /// <summary>
    /// Each listed handler key, given a null config, must fail with missing-config and send nothing
    /// upstream.
    /// </summary>
    [Theory]
    [InlineData("send-email")]
    [InlineData("webhook")]
    [InlineData("create-dralatec-ticket")]
    [InlineData("provision-domain")]
    [InlineData("provision-oauth-client")]
    [InlineData("set-submission-status")]
    [InlineData("grant-app-membership")]
    [InlineData("csharp-script")]
    public async Task A_handler_without_config_fails_as_missing_config(string handlerKey)
    {
        await using var h = await StartAsync();
        var row = await RunAsync(h, handlerKey, configJson: null);
        Assert.Equal((FormActionExecutionStatus.Failed, "missing-config"), (row.Status, row.ErrorCode));
        // An empty Received list shows the failure happened before any HTTP call.
        Assert.Empty(h.Upstream.Received);
    }

    [Fact]
    public async Task Webhook_signs_the_exact_body_and_refuses_a_relative_url()
    {
        await using var h = await StartAsync();
        // The body template renders to {"who":"Ada"} because the submission's name is Ada.
        var row = await RunAsync(h, "webhook", """{"Url":"http://receiver.test/in","BodyTemplate":"{\"who\":\"{{name}}\"}","SigningSecret":"k1"}""");
        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        var (request, body) = Assert.Single(h.Upstream.Received);
        Assert.Equal("""{"who":"Ada"}""", body);
        // The signature is recomputed from the received body as HMAC-SHA256 keyed with k1, in
        // lower-case hex and prefixed with sha256=, so a match proves the header signs the exact
        // bytes sent.
        var expected = "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("k1"), Encoding.UTF8.GetBytes(body)));
        Assert.Equal(expected, request.Headers.GetValues(WebhookHandler.SignatureHeaderName).Single());
        Assert.Equal(row.SubmissionId.ToString(), request.Headers.GetValues("X-DynamicForms-Submission").Single());

        // A URL without a scheme and host must be refused as invalid-config.
        var relative = await RunAsync(h, "webhook", """{"Url":"/in","BodyTemplate":"x","SigningSecret":"k1"}""");
        Assert.Equal("invalid-config", relative.ErrorCode);
    }

    [Fact]
    public async Task Ticket_is_created_once_and_its_id_kept_on_the_submission()
    {
        await using var h = await StartAsync();
        var ticketId = Guid.NewGuid();
        // The fake upstream answers 201 with this id, which must then appear in the submission's
        // metadata.
        h.Upstream.Respond = _ => FakeUpstream.Json(201, $$"""{"id":"{{ticketId}}"}""");
        // The seeded metadata holds a number, a boolean and a nested object, to check that those
        // entries survive the handler's write unchanged.
        var row = await RunAsync(h, "create-dralatec-ticket", """{"SubjectTemplate":"Access for {{name}}","BodyTemplate":"{{email}}","Priority":"High"}""",
            metadataJson: """{"n":5,"ok":true,"o":{"x":1}}""");

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        var (request, body) = Assert.Single(h.Upstream.Received);
        // The handler posts to api/tickets relative to the upstream base address.
        Assert.Equal("http://upstream.test/api/tickets", request.RequestUri!.ToString());
        Assert.Equal("Access for Ada", JsonDocument.Parse(body).RootElement.GetProperty("subject").GetString());
        var metadata = await MetadataAsync(h, row.SubmissionId);
        Assert.Contains(ticketId.ToString(), metadata);
        Assert.Contains("\"n\":5,\"ok\":true,\"o\":{\"x\":1}", metadata);

        // A 409 reply, meaning the ticket already exists upstream, must still count as success.
        h.Upstream.Respond = _ => FakeUpstream.Json(409, "exists");
        var conflict = await RunAsync(h, "create-dralatec-ticket", """{"SubjectTemplate":"s","BodyTemplate":"b"}""");
        Assert.Equal(FormActionExecutionStatus.Succeeded, conflict.Status);
    }

    [Fact]
    public async Task Domain_is_provisioned_with_a_normalised_hostname()
    {
        await using var h = await StartAsync();
        h.Upstream.Respond = _ => FakeUpstream.Json(201, """{"id":"dom-7"}""");
        // The rendered hostname ' Ada.Example.TEST ' must reach upstream trimmed and lower-cased
        // as ada.example.test, and the returned id dom-7 must land in metadata next to the seeded
        // entry.
        var row = await RunAsync(h, "provision-domain", """{"HostnameTemplate":" {{name}}.Example.TEST ","DisplayNameTemplate":"{{name}}"}""", metadataJson: """{"n":5}""");

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        var (request, body) = Assert.Single(h.Upstream.Received);
        Assert.Equal("/api/admin/passport/domains", request.RequestUri!.AbsolutePath);
        Assert.Equal("ada.example.test", JsonDocument.Parse(body).RootElement.GetProperty("hostname").GetString());
        var metadata = await MetadataAsync(h, row.SubmissionId);
        Assert.Contains("dom-7", metadata);
        Assert.Contains("\"n\":5", metadata);

        // {{missing}} renders to empty text, and an empty hostname is refused as invalid-config.
        var empty = await RunAsync(h, "provision-domain", """{"HostnameTemplate":"{{missing}}","DisplayNameTemplate":"x"}""");
        Assert.Equal("invalid-config", empty.ErrorCode);
    }

    [Fact]
    public async Task OAuth_client_secret_is_kept_in_metadata_and_out_of_the_output()
    {
        await using var h = await StartAsync();
        // The upstream reply carries a client secret, shh, which the test requires in metadata but
        // not in the output.
        h.Upstream.Respond = _ => FakeUpstream.Json(201, """{"client":{"clientId":"app-ada"},"clientSecret":"shh"}""");
        var row = await RunAsync(h, "provision-oauth-client",
            """{"ClientIdTemplate":"app-{{name}}","DisplayNameTemplate":"{{name}}","RedirectUris":["https://{{name}}.test/cb"],"GenerateSecret":true}""",
            metadataJson: """{"n":5}""");

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        Assert.Equal("/api/admin/passport/sso-clients", h.Upstream.Received.Single().Request.RequestUri!.AbsolutePath);
        // The output records only that a secret was issued, through secret_issued, and not its
        // value.
        Assert.DoesNotContain("shh", row.OutputJson);
        Assert.Contains("\"secret_issued\":true", row.OutputJson);
        var metadata = await MetadataAsync(h, row.SubmissionId);
        Assert.Contains("shh", metadata);
        Assert.Contains("\"n\":5", metadata);
    }

    [Fact]
    public async Task Set_submission_status_moves_the_submission_and_audits_it()
    {
        await using var h = await StartAsync();
        var row = await RunAsync(h, "set-submission-status", """{"TargetStatus":"completed","Note":"done for {{name}}"}""");

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        var status = await h.Db(db => db.FormSubmissions.IgnoreQueryFilters().Where(s => s.Id == row.SubmissionId).Select(s => s.Status).SingleAsync());
        Assert.Equal(FormSubmissionStatus.Completed, status);
        // The audit trail must hold a status:completed event for the move.
        Assert.Contains("status:completed", await h.AuditAsync(row.SubmissionId));

        // Archived is not accepted as a target status, so the action fails as invalid-config.
        var unknown = await RunAsync(h, "set-submission-status", """{"TargetStatus":"Archived"}""");
        Assert.Equal("invalid-config", unknown.ErrorCode);

        // When the audit entry cannot be saved, the status change is not saved either.
        await using var failing = await StartAsync(configure: s => s.ConfigureDbContext<DynamicFormsDbContext>(
            o => o.AddInterceptors(new RefuseAuditEvent("status:completed"))));
        // The interceptor's DbUpdateException escapes RunAsync rather than being recorded as a
        // failed execution.
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => RunAsync(failing, "set-submission-status", """{"TargetStatus":"completed"}"""));
        // The failing harness holds only this one submission, so Single reads it; its still being
        // Submitted shows that the status change and the audit event are saved together or not at
        // all.
        Assert.Equal(FormSubmissionStatus.Submitted, await failing.Db(db => db.FormSubmissions.IgnoreQueryFilters().Select(s => s.Status).SingleAsync()));
    }

    /// <summary>Fails every save that would insert an audit event of <paramref name="eventType"/>.</summary>
    private sealed class RefuseAuditEvent(string eventType) : SaveChangesInterceptor
    {
        /// <summary>
        /// Runs before each save: if the change tracker holds a newly added audit event of the
        /// refused type, it throws so that nothing in that save is written; any other save goes
        /// ahead.
        /// </summary>
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
            eventData.Context!.ChangeTracker.Entries<FormSubmissionAuditEvent>().Any(e => e.State == EntityState.Added && e.Entity.EventType == eventType)
                ? throw new DbUpdateException("audit refused")
                : base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    [Fact]
    public async Task Membership_is_granted_from_field_and_static_ids()
    {
        await using var h = await StartAsync();
        Guid user = Guid.NewGuid(), app = Guid.NewGuid();
        // The user id comes from the name field and the app id is fixed in the config.
        var config = $$"""{"UserIdField":"name","AppId":"{{app}}","Role":"Admin"}""";
        // Passing the user GUID as the name value makes the name field hold a parseable id.
        var row = await RunAsync(h, "grant-app-membership", config, name: user.ToString());

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        var (request, body) = Assert.Single(h.Upstream.Received);
        Assert.Equal("/api/admin/passport/app-memberships", request.RequestUri!.AbsolutePath);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal((user, app, "Admin"), (sent.GetProperty("user_id").GetGuid(), sent.GetProperty("app_id").GetGuid(), sent.GetProperty("role").GetString()));

        h.Upstream.Respond = _ => FakeUpstream.Json(409, "exists");
        // A 409 from upstream for the same user and app still succeeds.
        Assert.Equal(FormActionExecutionStatus.Succeeded, (await RunAsync(h, "grant-app-membership", config, name: user.ToString())).Status);

        // A name of 'ada' is not a GUID, so the user id resolves to null and nothing is sent.
        var notGuid = await RunAsync(h, "grant-app-membership", config, name: "ada");
        Assert.Equal("invalid-config", notGuid.ErrorCode);
        // With neither AppId nor AppIdField set, the app id cannot resolve, so this also fails
        // before any request.
        var noApp = await RunAsync(h, "grant-app-membership", $$"""{"UserId":"{{user}}"}""");
        Assert.Equal("invalid-config", noApp.ErrorCode);
        // Two requests reached upstream, the first grant and the 409 retry; neither invalid config
        // sent one.
        Assert.Equal(2, h.Upstream.Received.Count);
    }

    [Fact]
    public async Task Script_sees_the_submission_and_its_result_becomes_the_output()
    {
        await using var h = await StartAsync();
        const string body = "return Values[\"name\"].ToUpperInvariant() + \":\" + AttemptNumber + \":\" + Submission.Status;";
        // The hash is computed the way the handler computes it, as upper-case hex of the UTF-8
        // body, so the pin matches.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        var row = await RunAsync(h, "csharp-script", JsonSerializer.Serialize(new { ScriptBody = body, ScriptHash = hash }));

        Assert.Equal(FormActionExecutionStatus.Succeeded, row.Status);
        // Name Ada, attempt 1 and status Submitted give ADA:1:Submitted, stored as a JSON string
        // with its quotes.
        Assert.Equal("\"ADA:1:Submitted\"", row.OutputJson);
    }

    [Fact]
    public async Task Script_is_refused_on_hash_mismatch_compile_error_and_timeout()
    {
        await using var h = await StartAsync();
        // A 64-character hash that is not this body's digest is refused before compiling and
        // leaves no output.
        var tampered = await RunAsync(h, "csharp-script", JsonSerializer.Serialize(new { ScriptBody = "return 1;", ScriptHash = new string('0', 64) }));
        Assert.Equal(("invalid-config", null), (tampered.ErrorCode, tampered.OutputJson));

        // With no ScriptHash there is no pin check, so the body reaches the compiler and fails
        // there with compile-error.
        var broken = await RunAsync(h, "csharp-script", """{"ScriptBody":"return nope;"}""");
        Assert.Equal("compile-error", broken.ErrorCode);
        Assert.Contains("nope", broken.ErrorMessage);

        // The script blocks its thread for 3000 ms against a 200 ms budget; because it runs on the
        // pool, the handler returns at the budget with the timeout code.
        var slow = await RunAsync(h, "csharp-script", """{"ScriptBody":"System.Threading.Thread.Sleep(3000); return 1;","ExecutionTimeoutMilliseconds":200}""");
        Assert.Equal((FormActionExecutionStatus.Failed, "timeout"), (slow.Status, slow.ErrorCode));
    }
}
