/*
 * Moves a submission to a status named in the action config, records the transition through the
 * audit writer and saves the change. ExecuteAsync parses the target status case-insensitively,
 * loads the submission, and returns success without writing if it is already in that status.
 * Otherwise it sets status and timestamp on the tracked entity, writes the audit entry with an
 * interpolated note, saves through the database context and logs the move.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Handlers.Configuration;
using MelnoLia.DynamicForms.Runtime;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// MelnoLia-owned handler: advances the submission's status via an
/// action-driven transition. Optional but useful for terminal marks like
/// "Completed" once every other action has succeeded.
/// </summary>
[FormActionHandler("set-submission-status")]
public sealed class SetSubmissionStatusHandler : IFormActionHandler
{
    private readonly DynamicFormsDbContext _db;
    /// <summary>
    /// Receives the from/to pair, actor and note for each real status change.
    /// </summary>
    private readonly IFormSubmissionAuditWriter _audit;
    /// <summary>
    /// Supplies the UpdatedAt stamp, so a host can substitute its own clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<SetSubmissionStatusHandler> _logger;

    public SetSubmissionStatusHandler(
        DynamicFormsDbContext db,
        IFormSubmissionAuditWriter audit,
        TimeProvider time,
        ILogger<SetSubmissionStatusHandler> logger)
    {
        _db = db;
        _audit = audit;
        _time = time;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<SetSubmissionStatusConfig>(context.Action.ConfigJson);
        if (config is null || string.IsNullOrWhiteSpace(config.TargetStatus))
        {
            return FormActionResult.Failed(
                "SetSubmissionStatusConfig.TargetStatus is required.",
                errorCode: "missing-config");
        }

        // Case-insensitive, so "completed" matches Completed; Enum.TryParse also accepts numeric
        // strings.
        if (!Enum.TryParse<Abstractions.FormSubmissionStatus>(
                config.TargetStatus, ignoreCase: true, out var target))
        {
            return FormActionResult.Failed(
                $"Unknown FormSubmissionStatus value '{config.TargetStatus}'.",
                errorCode: "invalid-config");
        }

        // Loads a tracked entity so the status change below is saved by this context; the
        // submission in the execution context is only read for values, id and actor.
        var submission = await _db.FormSubmissions
            .FirstOrDefaultAsync(s => s.Id == context.Submission.Id, cancellationToken)
            .ConfigureAwait(false);
        if (submission is null)
        {
            return FormActionResult.Failed(
                $"Submission {context.Submission.Id} could not be loaded for status mutation.",
                errorCode: "upstream-failure");
        }

        // A repeat run after success ends here, so no second audit entry is written.
        if (submission.Status == target)
        {
            return FormActionResult.Success(
                output: null,
                note: $"already in status {target}; idempotent no-op");
        }

        // Captured before the overwrite for the audit entry and the log line.
        var from = submission.Status;
        submission.Status = target;
        submission.UpdatedAt = _time.GetUtcNow();

        // The audit write comes first: its SaveChanges on the shared context stores the status and
        // the audit entry in one transaction, so the status is never saved without its entry. An
        // empty or missing Note falls back to a fixed handler note.
        var interpolated = HandlerSupport.Interpolate(config.Note, context.Submission.Values);
        await _audit.WriteStatusTransitionAsync(
            submission.Id,
            submission.TenantId,
            from,
            target,
            context.ActorUserId,
            string.IsNullOrEmpty(interpolated)
                ? "set by handler set-submission-status"
                : interpolated,
            payloadJson: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Logged only after the save returns, so the message reflects a stored change.
        _logger.LogInformation(
            "DynamicForms: submission {SubmissionId} moved {From} → {To} by handler {Handler}.",
            submission.Id, from, target, "set-submission-status");

        return FormActionResult.Success(
            output: null,
            note: $"status set to {target}");
    }
}
