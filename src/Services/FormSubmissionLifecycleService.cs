/*
 * Moves a form submission through its status lifecycle and runs the form actions attached to each
 * step. Submit, approve and reject pass TransitionAsync their allowed prior statuses, target
 * status, trigger and which timestamps to stamp. TransitionAsync loads the submission, persists
 * the new status, writes an audit entry, then asks the action runner to execute that trigger's
 * actions. Custom actions skip TransitionAsync: the runner does the lookup and status check, and
 * this service maps the runner's outcome to a lifecycle result. Successful results carry a DTO of
 * the submission plus the runner's action summary.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Runtime;

namespace MelnoLia.DynamicForms.Services;

public sealed class FormSubmissionLifecycleService : IFormSubmissionLifecycleService
{
    private readonly DynamicFormsDbContext _db;
    private readonly IFormActionRunner _runner;
    private readonly IFormSubmissionAuditWriter _audit;
    private readonly TimeProvider _time;
    private readonly ILogger<FormSubmissionLifecycleService> _logger;

    public FormSubmissionLifecycleService(
        DynamicFormsDbContext db,
        IFormActionRunner runner,
        IFormSubmissionAuditWriter audit,
        TimeProvider time,
        ILogger<FormSubmissionLifecycleService> logger)
    {
        _db = db;
        _runner = runner;
        _audit = audit;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Only a Draft submission can be submitted, and this is the one transition that stamps
    /// SubmittedAt.
    /// </summary>
    public Task<FormSubmissionLifecycleResult> SubmitAsync(
        Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken) =>
        TransitionAsync(
            submissionId,
            allowedFrom: new[] { FormSubmissionStatus.Draft },
            target: FormSubmissionStatus.Submitted,
            trigger: FormActionTrigger.Submit,
            actorUserId: actorUserId,
            note: note,
            stampSubmittedAt: true,
            stampDecision: false,
            cancellationToken);

    /// <summary>
    /// Approval and rejection accept the same prior states and both record the decision time, actor
    /// and note.
    /// </summary>
    public Task<FormSubmissionLifecycleResult> ApproveAsync(
        Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken) =>
        TransitionAsync(
            submissionId,
            allowedFrom: new[] { FormSubmissionStatus.Submitted, FormSubmissionStatus.UnderReview },
            target: FormSubmissionStatus.Approved,
            trigger: FormActionTrigger.Approve,
            actorUserId: actorUserId,
            note: note,
            stampSubmittedAt: false,
            stampDecision: true,
            cancellationToken);

    public Task<FormSubmissionLifecycleResult> RejectAsync(
        Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken) =>
        TransitionAsync(
            submissionId,
            allowedFrom: new[] { FormSubmissionStatus.Submitted, FormSubmissionStatus.UnderReview },
            target: FormSubmissionStatus.Rejected,
            trigger: FormActionTrigger.Reject,
            actorUserId: actorUserId,
            note: note,
            stampSubmittedAt: false,
            stampDecision: true,
            cancellationToken);

    public async Task<FormSubmissionLifecycleResult> InvokeCustomActionAsync(
        Guid submissionId,
        string customActionKey,
        string? actorUserId,
        string? note,
        CancellationToken cancellationToken)
    {
        // The runner owns the custom-action lookup, the allowed-from status check
        // and the dispatch, so every caller goes through the same gate.
        FormCustomActionRunResult result;
        try
        {
            // Called before this method loads anything, so the runner's own lookup decides whether
            // the submission exists.
            result = await _runner.ExecuteCustomAsync(
                submissionId, customActionKey, actorUserId, note, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ioe) when (ioe.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            // A missing submission surfaces as NotFound.
            return FormSubmissionLifecycleResult.NotFound();
        }

        switch (result.Outcome)
        {
            case CustomActionDispatchOutcome.Ran:
                {
                    // Loaded only after the custom action has run, so the returned DTO reflects
                    // the submission as the action left it, fields included.
                    var submission = await _db.FormSubmissions
                        .Include(s => s.Fields)
                        .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
                        .ConfigureAwait(false);

                    if (submission is null)
                    {
                        return FormSubmissionLifecycleResult.NotFound();
                    }

                    _logger.LogInformation(
                        "DynamicForms: submission {SubmissionId} custom-action {Key} (actor={Actor}); actions: {Succeeded} succeeded, {Failed} failed, {Skipped} skipped",
                        submissionId, customActionKey, actorUserId,
                        result.Summary.Succeeded, result.Summary.Failed, result.Summary.Skipped);

                    return FormSubmissionLifecycleResult.Success(FormDtoMappers.ToDto(submission), result.Summary);
                }
            case CustomActionDispatchOutcome.NotFound:
                return FormSubmissionLifecycleResult.NotFound();
            case CustomActionDispatchOutcome.Disabled:
                return FormSubmissionLifecycleResult.Disabled(result.Reason ?? "Custom action is disabled.");
            case CustomActionDispatchOutcome.InvalidTransition:
                return FormSubmissionLifecycleResult.InvalidTransition(
                    result.Reason ?? "Custom action not allowed from current submission status.");
            default:
                // An outcome value not handled by the cases above fails with an exception instead
                // of being reported as a success.
                throw new InvalidOperationException(
                    $"Unknown CustomActionDispatchOutcome value: {result.Outcome}.");
        }
    }

    private async Task<FormSubmissionLifecycleResult> TransitionAsync(
        Guid submissionId,
        FormSubmissionStatus[] allowedFrom,
        FormSubmissionStatus target,
        FormActionTrigger trigger,
        string? actorUserId,
        string? note,
        bool stampSubmittedAt,
        bool stampDecision,
        CancellationToken cancellationToken)
    {
        // Fields are included because ToDto builds the submission's Values dictionary from them.
        var submission = await _db.FormSubmissions
            .Include(s => s.Fields)
            .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
            .ConfigureAwait(false);

        if (submission is null)
        {
            return FormSubmissionLifecycleResult.NotFound();
        }

        // This check must precede the allowed-from check, because none of the three targets
        // appears in its own allowed list. Without it, a second ApproveAsync on an Approved
        // submission would be refused as an invalid transition.
        if (submission.Status == target)
        {
            // Idempotency — a repeated transition to the current status re-runs the
            // actions without changing the submission or writing a transition audit.
            var summary = await _runner.ExecuteAsync(
                submission.Id, trigger, actorUserId, cancellationToken).ConfigureAwait(false);
            return FormSubmissionLifecycleResult.Success(FormDtoMappers.ToDto(submission), summary);
        }

        // Example: ApproveAsync on a Draft submission finds Draft absent from {Submitted,
        // UnderReview}, so IndexOf returns -1. The message then reads Cannot transition submission
        // from Draft to Approved. Allowed prior states: Submitted, UnderReview.
        if (Array.IndexOf(allowedFrom, submission.Status) < 0)
        {
            var allowedDescription = string.Join(", ", allowedFrom);
            return FormSubmissionLifecycleResult.InvalidTransition(
                $"Cannot transition submission from {submission.Status} to {target}. " +
                $"Allowed prior states: {allowedDescription}.");
        }

        var from = submission.Status;
        // One timestamp is shared by UpdatedAt and whichever of SubmittedAt or DecisionAt gets
        // stamped, so those fields hold identical values.
        var now = _time.GetUtcNow();
        submission.Status = target;
        submission.UpdatedAt = now;

        if (stampSubmittedAt)
        {
            submission.SubmittedAt = now;
        }

        if (stampDecision)
        {
            submission.DecisionAt = now;
            // Decision fields are overwritten, not accumulated; a null actor or note replaces any
            // earlier DecisionByUserId or DecisionNote.
            submission.DecisionByUserId = actorUserId;
            submission.DecisionNote = note;
        }

        // The status change is saved before the audit write and the action run. A failure in
        // either still leaves the new status persisted, and a retry then takes the same-status
        // branch above.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _audit.WriteStatusTransitionAsync(
            submission.Id, submission.TenantId, from, target, actorUserId, note, null, cancellationToken)
            .ConfigureAwait(false);

        // The transition is already committed when the actions run, and their results come back
        // only as the summary included in the result.
        var summaryResult = await _runner.ExecuteAsync(
            submission.Id, trigger, actorUserId, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "DynamicForms: submission {SubmissionId} {From}→{To} (actor={Actor}); actions: {Succeeded} succeeded, {Failed} failed, {Skipped} skipped",
            submission.Id, from, target, actorUserId,
            summaryResult.Succeeded, summaryResult.Failed, summaryResult.Skipped);

        return FormSubmissionLifecycleResult.Success(FormDtoMappers.ToDto(submission), summaryResult);
    }
}
