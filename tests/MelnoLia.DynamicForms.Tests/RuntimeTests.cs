/*
 * Checks runtime behaviour on harness databases: the handler list, reconciler retries, failure
 * isolation between actions, and tenant resolution from claims. The reconciler test switches off
 * the background loop and calls FormActionReconciler.RunOnceAsync by hand with explicit options,
 * so each pass's retry count can be asserted. The tenant test builds DynamicFormsTenantContext
 * directly over a DefaultHttpContext and needs no database.
 */
using System.Security.Claims;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Controllers;
using MelnoLia.DynamicForms.Extensions;
using MelnoLia.DynamicForms.Runtime;
using MelnoLia.DynamicForms.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static MelnoLia.DynamicForms.Tests.ModuleHarness;

namespace MelnoLia.DynamicForms.Tests;

public sealed class RuntimeTests
{
    [Fact]
    public async Task Handler_list_names_every_bundled_handler()
    {
        await using var h = await StartAsync();
        var handlers = Body(await h.As<RegisteredHandlersController, ActionResult<IReadOnlyList<RegisteredHandlerDto>>>(User(TenantA),
            c => Task.FromResult(c.List())));
        // The expected keys are listed in alphabetical order, and Assert.Equal compares the order
        // too.
        Assert.Equal(
            new[] { "create-dralatec-ticket", "csharp-script", "grant-app-membership", "provision-domain", "provision-oauth-client", "send-email", "set-submission-status", "webhook" },
            handlers.Select(d => d.Key));
        Assert.Equal("Send Email", handlers.Single(d => d.Key == "send-email").DisplayName);
        Assert.Equal("Webhook (HMAC-signed POST)", handlers.Single(d => d.Key == "webhook").DisplayName);
    }

    [Fact]
    public async Task Reconciler_retries_the_latest_failed_attempt_up_to_max_attempts()
    {
        // Background reconciliation is off, so only the explicit RunOnceAsync calls retry.
        await using var h = await StartAsync(o => o.ReconcilerEnabled = false);
        // Every outbound call fails with 503 until Respond is replaced.
        h.Upstream.Respond = _ => FakeUpstream.Json(503, "busy");
        var form = await h.CreateFormAsync(TenantA, "retry", new FormActionRequest
        {
            HandlerKey = "webhook", Trigger = FormActionTrigger.Submit, IsEnabled = true,
            ConfigJson = """{"Url":"http://receiver.test/","BodyTemplate":"{}","SigningSecret":"k"}""",
        });
        var submission = await h.CreateSubmissionAsync(TenantA, form.Id);
        await h.SubmitAsync(TenantA, submission.Id);
        // The reconciler is found among the hosted services, where it is registered even with
        // ReconcilerEnabled false.
        var reconciler = h.Services.GetServices<IHostedService>().OfType<FormActionReconciler>().Single();

        // With MaxAttempts 2, the first pass retries the failed trigger attempt as attempt 2,
        // which also gets 503, and the second pass finds the action at its limit and retries
        // nothing.
        Assert.Equal(1, await reconciler.RunOnceAsync(new FormActionRuntimeOptions { MaxAttempts = 2 }, default));
        Assert.Equal(0, await reconciler.RunOnceAsync(new FormActionRuntimeOptions { MaxAttempts = 2 }, default));

        h.Upstream.Respond = _ => FakeUpstream.Json(200, "{}");
        // Raising MaxAttempts to 3 lets attempt 3 run and succeed, after which no failure is left
        // to retry.
        Assert.Equal(1, await reconciler.RunOnceAsync(new FormActionRuntimeOptions { MaxAttempts = 3 }, default));
        Assert.Equal(0, await reconciler.RunOnceAsync(new FormActionRuntimeOptions { MaxAttempts = 3 }, default));

        var rows = await h.ExecutionsAsync(TenantA, submission.Id);
        // Attempt 1 came from the submit trigger and attempts 2 and 3 came from the reconciler,
        // all for the same action.
        Assert.Equal(new[] { 1, 2, 3 }, rows.Select(r => r.AttemptNumber));
        Assert.Equal(new[] { "trigger", "retry", "retry" }, rows.Select(r => r.Source));
        Assert.Equal(FormActionExecutionStatus.Succeeded, rows[2].Status);
        Assert.All(rows, r => Assert.Equal(form.Actions[0].Id, r.FormActionId));

        // The older superseded failures above do not fill a batch of one: a new failure is retried.
        h.Upstream.Respond = _ => FakeUpstream.Json(503, "busy");
        var second = await h.CreateSubmissionAsync(TenantA, form.Id);
        await h.SubmitAsync(TenantA, second.Id);
        // The pass retries one failure, and the second submission ends with two rows: its trigger
        // attempt and that retry.
        Assert.Equal(1, await reconciler.RunOnceAsync(new FormActionRuntimeOptions { MaxAttempts = 3, BatchSize = 1 }, default));
        Assert.Equal(2, (await h.ExecutionsAsync(TenantA, second.Id)).Count);
    }

    [Fact]
    public async Task A_handler_that_throws_becomes_a_failed_attempt_and_the_next_action_still_runs()
    {
        // The throwing handler is registered under the key "throws" beside the bundled handlers.
        await using var h = await StartAsync(configure: s => s.AddFormActionHandler<ThrowingHandler>("throws"));
        var form = await h.CreateFormAsync(TenantA, "throws",
            new FormActionRequest { HandlerKey = "throws", Trigger = FormActionTrigger.Submit, Order = 1, IsEnabled = true },
            new FormActionRequest { HandlerKey = "send-email", Trigger = FormActionTrigger.Submit, Order = 2, IsEnabled = true, ConfigJson = """{"To":["a@example.test"],"Subject":"s","Body":"b"}""" });
        var submission = await h.CreateSubmissionAsync(TenantA, form.Id);

        // Submit still answers 200. The Order 1 attempt is recorded as Failed, with the exception
        // type name as ErrorCode and its message, and the Order 2 email action runs after it and
        // succeeds.
        Assert.Equal(200, Status(await h.SubmitAsync(TenantA, submission.Id)));
        var rows = await h.ExecutionsAsync(TenantA, submission.Id);
        Assert.Equal((FormActionExecutionStatus.Failed, "InvalidOperationException", "handler broke"), (rows[0].Status, rows[0].ErrorCode, rows[0].ErrorMessage));
        Assert.Equal(FormActionExecutionStatus.Succeeded, rows[1].Status);
    }

    /// <summary>
    /// Throws on every call with a fixed message that the test matches.
    /// </summary>
    private sealed class ThrowingHandler : IFormActionHandler
    {
        public Task<FormActionResult> ExecuteAsync(FormActionExecutionContext context, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("handler broke");
    }

    [Fact]
    public void Tenant_is_resolved_from_claims_in_order_of_precedence()
    {
        Guid active = Guid.NewGuid(), member = Guid.NewGuid(), legacy = Guid.NewGuid();
        // This helper builds a context from the given claims and reads its tenant.
        Guid? Resolve(params (string Type, string Value)[] claims) =>
            Context(claims).CurrentTenantId;

        // The assertions set the precedence: a valid active_app GUID wins over memberships, an
        // unparsable active_app falls back to the app_memberships appId, and unparsable
        // memberships fall back to eldatro_application_id.
        Assert.Equal(active, Resolve(("active_app", active.ToString()), ("app_memberships", $$"""[{"appId":"{{member}}"}]""")));
        Assert.Equal(member, Resolve(("active_app", "not-a-guid"), ("app_memberships", $$"""[{"appId":"{{member}}"}]""")));
        Assert.Equal(legacy, Resolve(("app_memberships", "{broken"), ("eldatro_application_id", legacy.ToString())));
        // This membership list, with no other claims beside it, is expected to give no tenant.
        Assert.Null(Resolve(("app_memberships", """[{"appId":7},{"appId":"00000000-0000-0000-0000-000000000001"}]""")));

        Assert.True(Context(new[] { (ClaimTypes.Role, "SuperAdmin") }).IsSuperAdmin);
        // An override accessor takes precedence over both the active_app claim and the SuperAdmin
        // role, and can switch super admin off.
        var overridden = Context(new[] { ("active_app", active.ToString()), (ClaimTypes.Role, "SuperAdmin") },
            new TenantOverrideAccessor { OverrideTenantId = member, OverrideSuperAdmin = false });
        Assert.Equal((member, false), (overridden.CurrentTenantId, overridden.IsSuperAdmin));
        // With no current HttpContext the tenant is null, and no exception is thrown.
        Assert.Null(new DynamicFormsTenantContext(new HttpContextAccessor { HttpContext = null }).CurrentTenantId);
    }

    /// <summary>
    /// Wraps the claims in an authenticated identity behind an accessor and passes the optional
    /// override straight to the context.
    /// </summary>
    private static DynamicFormsTenantContext Context((string Type, string Value)[] claims, TenantOverrideAccessor? @override = null)
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"));
        return new DynamicFormsTenantContext(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = user } }, @override);
    }
}
