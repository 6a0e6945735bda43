/*
 * Integration tests that drive form submissions through the controllers and check both the HTTP
 * results and the side effects. Each test starts its own harness with StartAsync and disposes it
 * at the end. ModuleHarness helpers create forms and submissions and call a controller as a given
 * tenant's user through As. They also read back status codes, bodies, audit entries and execution
 * rows. Fake upstream and mail collectors record what the bound actions sent, and calls repeated
 * as TenantB check that another tenant cannot reach the data.
 */
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Controllers;
using Microsoft.AspNetCore.Mvc;
using static MelnoLia.DynamicForms.Tests.ModuleHarness;

namespace MelnoLia.DynamicForms.Tests;

public sealed class SubmissionLifecycleTests
{
    /// <summary>
    /// Webhook config shared by the tests, whose BodyTemplate renders the submission's name value
    /// through the {{name}} placeholder.
    /// </summary>
    private static readonly string WebhookConfig =
        """{"Url":"http://receiver.test/hook","BodyTemplate":"{\"name\":\"{{name}}\"}","SigningSecret":"s3cret"}""";

    [Fact]
    public async Task Submissions_are_created_as_drafts_and_edited_until_submitted()
    {
        await using var h = await StartAsync();
        var form = await h.CreateFormAsync(TenantA, "intake");
        // The "unknown" key is not stored, as the Values assertion shows, so values for keys the
        // form does not accept are dropped on create.
        var draft = await h.CreateSubmissionAsync(TenantA, form.Id, new() { ["name"] = "Ada", ["unknown"] = "dropped" });
        Assert.Equal(FormSubmissionStatus.Draft, draft.Status);
        Assert.Equal(new Dictionary<string, string?> { ["name"] = "Ada" }, draft.Values);
        Assert.Equal(TenantA, draft.TenantId);

        var edit = new UpdateFormSubmissionFieldsRequest { Values = { ["name"] = "Grace", ["email"] = "g@example.test" } };
        var edited = Body(await h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantA), c => c.UpdateFields(draft.Id, edit, default)));
        Assert.Equal("Grace", edited.Values["name"]);
        Assert.Equal("g@example.test", edited.Values["email"]);

        // A submission owned by TenantA is reported as not found to a TenantB user.
        Assert.Equal(404, Status(await h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantB), c => c.GetById(draft.Id, default))));
        Assert.Equal(200, Status(await h.SubmitAsync(TenantA, draft.Id)));
        // The same edit that worked on the draft now returns 400, because fields can only be
        // changed before submission.
        Assert.Equal(400, Status(await h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantA), c => c.UpdateFields(draft.Id, edit, default))));
    }

    [Fact]
    public async Task Submit_approve_and_reject_run_their_bound_actions_and_audit_each_step()
    {
        await using var h = await StartAsync();
        // Four actions: an enabled webhook on submit, a disabled email on submit, a templated
        // email on approve, and a reject action whose handler key is not registered.
        var form = await h.CreateFormAsync(TenantA, "access",
            new FormActionRequest { HandlerKey = "webhook", Trigger = FormActionTrigger.Submit, Order = 1, ConfigJson = WebhookConfig, IsEnabled = true },
            new FormActionRequest { HandlerKey = "send-email", Trigger = FormActionTrigger.Submit, Order = 2, IsEnabled = false },
            new FormActionRequest
            {
                HandlerKey = "send-email", Trigger = FormActionTrigger.Approve, IsEnabled = true,
                ConfigJson = """{"ToTemplate":"{{email}}","Subject":"Approved","Body":"Hello {{name}}"}""",
            },
            new FormActionRequest { HandlerKey = "no-such-handler", Trigger = FormActionTrigger.Reject, IsEnabled = true });

        // No values are passed here, so the approve email's {{email}} and {{name}} render from the
        // harness's default values, as the mail assertion below shows.
        var approved = await h.CreateSubmissionAsync(TenantA, form.Id);
        var submitted = Body(await h.SubmitAsync(TenantA, approved.Id));
        Assert.Equal(FormSubmissionStatus.Submitted, submitted.Status);
        Assert.NotNull(submitted.SubmittedAt);
        // Only the enabled webhook reached upstream, and the disabled submit email sends nothing:
        // Mail.Sent later holds just the approve mail.
        Assert.Single(h.Upstream.Received);

        var decided = Body(await h.ApproveAsync(TenantA, approved.Id));
        // The user id and note come from the harness's User and ApproveAsync defaults.
        Assert.Equal((FormSubmissionStatus.Approved, "user-1", "ok"), (decided.Status, decided.DecisionByUserId, decided.DecisionNote));
        var mail = Assert.Single(h.Mail.Sent);
        Assert.Equal(("ada@example.test", "Hello Ada"), (mail.To.Single(), mail.HtmlBody));
        // For each transition, the status entry is written before the entries of the actions it
        // triggered, and the disabled action leaves no audit entry.
        Assert.Equal(
            new[] { "status:submitted", "action:webhook:succeeded", "status:approved", "action:send-email:succeeded" },
            await h.AuditAsync(approved.Id));
        // An approved submission cannot then be rejected.
        Assert.Equal(400, Status(await h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantA),
            c => c.Reject(approved.Id, new FormSubmissionDecisionRequest(), default))));

        var rejected = await h.CreateSubmissionAsync(TenantA, form.Id);
        // Approving a draft is refused, so a submission has to be submitted first.
        Assert.Equal(400, Status(await h.ApproveAsync(TenantA, rejected.Id)));
        await h.SubmitAsync(TenantA, rejected.Id);
        var refused = Body(await h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantA),
            c => c.Reject(rejected.Id, new FormSubmissionDecisionRequest { Note = "no" }, default)));
        Assert.Equal(FormSubmissionStatus.Rejected, refused.Status);
        // The unregistered reject handler is recorded as a failed execution, yet the rejection
        // itself still succeeds with status Rejected.
        var failed = (await h.ExecutionsAsync(TenantA, rejected.Id)).Last();
        Assert.Equal((FormActionExecutionStatus.Failed, "handler-not-registered", FormActionTrigger.Reject), (failed.Status, failed.ErrorCode, failed.Trigger));
        Assert.Contains("action:no-such-handler:failed", await h.AuditAsync(rejected.Id));
        Assert.Equal(404, Status(await h.SubmitAsync(TenantB, rejected.Id)));
    }

    [Fact]
    public async Task Custom_actions_run_once_or_are_refused_with_a_reason()
    {
        await using var h = await StartAsync();
        var request = new CreateFormDefinitionRequest
        {
            Key = "ops", Title = "Ops", IsActive = true,
            Fields = { new FormFieldDefinitionRequest { Key = "name", Label = "Name" } },
            CustomActions =
            {
                new FormCustomActionRequest
                {
                    Key = "escalate", Label = "Escalate", HandlerKey = "webhook", ConfigJson = WebhookConfig, IsEnabled = true,
                    AllowedFromStatuses = new() { FormSubmissionStatus.Submitted },
                },
                new FormCustomActionRequest { Key = "archive", Label = "Archive", HandlerKey = "webhook", IsEnabled = false },
            },
        };
        var form = Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA), c => c.Create(request, default)));
        var submission = await h.CreateSubmissionAsync(TenantA, form.Id);
        // Local helper that invokes a custom action as TenantA, defaulting to this test's
        // submission, with the note "urgent".
        Task<ActionResult<FormSubmissionDto>> Invoke(string key, Guid? id = null) =>
            h.As<FormSubmissionsController, ActionResult<FormSubmissionDto>>(User(TenantA),
                c => c.InvokeCustomAction(id ?? submission.Id, key, new FormSubmissionDecisionRequest { Note = "urgent" }, default));

        // Unknown key gives 404, disabled action gives 409, escalate from Draft gives 409 because
        // it is only allowed from Submitted, and an unknown submission id gives 404. None of these
        // refusals calls upstream.
        Assert.Equal(404, Status(await Invoke("missing")));
        Assert.Equal(409, Status(await Invoke("archive")));
        Assert.Equal(409, Status(await Invoke("escalate")));
        Assert.Equal(404, Status(await Invoke("escalate", Guid.NewGuid())));
        Assert.Empty(h.Upstream.Received);

        await h.SubmitAsync(TenantA, submission.Id);
        Assert.Equal(200, Status(await Invoke("escalate")));
        Assert.Single(h.Upstream.Received);
        // A custom action writes exactly one execution row, tagged with its key and the
        // CustomActionInvoked trigger.
        var row = Assert.Single(await h.ExecutionsAsync(TenantA, submission.Id));
        Assert.Equal(("escalate", FormActionTrigger.CustomActionInvoked, FormActionExecutionStatus.Succeeded),
            (row.CustomActionKey, row.Trigger, row.Status));
        var audit = await h.AuditAsync(submission.Id);
        // Skip(1) drops the entry left by the submit. Equality with two entries means the audit
        // holds exactly three, so the refused invocations above wrote none.
        Assert.Equal(new[] { "customaction:escalate:invoked", "customaction:escalate:succeeded" }, audit.Skip(1));
    }

    [Fact]
    public async Task Executions_endpoint_lists_every_attempt_of_a_visible_submission()
    {
        await using var h = await StartAsync();
        // Every upstream request now answers 500, so the webhook action fails.
        h.Upstream.Respond = _ => FakeUpstream.Json(500, "down");
        var form = await h.CreateFormAsync(TenantA, "history",
            new FormActionRequest { HandlerKey = "webhook", Trigger = FormActionTrigger.Submit, Order = 1, ConfigJson = WebhookConfig, IsEnabled = true },
            new FormActionRequest
            {
                HandlerKey = "send-email", Trigger = FormActionTrigger.Submit, Order = 2, IsEnabled = true,
                ConfigJson = """{"To":["ops@example.test"],"Subject":"New","Body":"{{name}}"}""",
            });
        var submission = await h.CreateSubmissionAsync(TenantA, form.Id);
        await h.SubmitAsync(TenantA, submission.Id);

        var rows = await h.ExecutionsAsync(TenantA, submission.Id);
        // Rows follow the Order values 1 then 2, and the failing webhook does not stop the later
        // email from running.
        Assert.Equal(new[] { "webhook", "send-email" }, rows.Select(r => r.HandlerKey));
        Assert.Equal(("upstream-failure", FormActionExecutionStatus.Failed), (rows[0].ErrorCode, rows[0].Status));
        Assert.Equal(FormActionExecutionStatus.Succeeded, rows[1].Status);
        // The email row's output keeps the id returned by the fake mail sender.
        Assert.Contains("mail-1", rows[1].OutputJson);

        var other = await h.As<FormSubmissionsController, ActionResult<IReadOnlyList<FormActionExecutionDto>>>(User(TenantB),
            c => c.ListExecutions(submission.Id, default));
        // Another tenant cannot list the executions either and gets the same 404 as for a missing
        // submission.
        Assert.Equal(404, Status(other));
    }
}
