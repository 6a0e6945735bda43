/*
 * Writes submission audit events: each public method builds one FormSubmissionAuditEvent, stamps
 * it with the injected clock's UTC time, adds it to the context and saves at once. EventType is a
 * colon-delimited code built with StatusEventCode or OutcomeCode. When no payload is passed, a
 * small JSON object is built instead, except for free-form custom-action events.
 */
using System.Text.Json;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;

namespace MelnoLia.DynamicForms.Runtime;

public sealed class FormSubmissionAuditWriter : IFormSubmissionAuditWriter
{
    /// <summary>
    /// Each write calls SaveChangesAsync on this whole context, so any other changes already
    /// tracked on it are persisted by the same call.
    /// </summary>
    private readonly DynamicFormsDbContext _db;
    /// <summary>
    /// Every OccurredAt value comes from this provider's UTC now, read when the event is built.
    /// </summary>
    private readonly TimeProvider _time;

    public FormSubmissionAuditWriter(DynamicFormsDbContext db, TimeProvider time)
    {
        _db = db;
        _time = time;
    }

    /// <summary>
    /// The event type reflects only the target status; the source status appears only in the
    /// default payload, so a caller-supplied payloadJson drops it unless it includes it.
    /// </summary>
    public async Task WriteStatusTransitionAsync(
        Guid submissionId,
        Guid? tenantId,
        FormSubmissionStatus from,
        FormSubmissionStatus to,
        string? actorUserId,
        string? message,
        string? payloadJson,
        CancellationToken cancellationToken)
    {
        var ev = new FormSubmissionAuditEvent
        {
            TenantId = tenantId,
            SubmissionId = submissionId,
            EventType = StatusEventCode(to),
            Message = message,
            PayloadJson = payloadJson ?? BuildStatusPayload(from, to),
            ActorUserId = actorUserId,
            OccurredAt = _time.GetUtcNow(),
        };
        _db.FormSubmissionAuditEvents.Add(ev);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteActionAttemptAsync(
        Guid submissionId,
        Guid? tenantId,
        string handlerKey,
        FormActionExecutionStatus outcome,
        int attemptNumber,
        string? actorUserId,
        string? message,
        string? payloadJson,
        CancellationToken cancellationToken)
    {
        var ev = new FormSubmissionAuditEvent
        {
            TenantId = tenantId,
            SubmissionId = submissionId,
            EventType = $"action:{handlerKey}:{OutcomeCode(outcome)}",
            Message = message,
            PayloadJson = payloadJson ?? BuildAttemptPayload(attemptNumber, outcome),
            ActorUserId = actorUserId,
            OccurredAt = _time.GetUtcNow(),
        };
        _db.FormSubmissionAuditEvents.Add(ev);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The suffix is used verbatim rather than passed through OutcomeCode, and a null payloadJson
    /// is stored as null because no default payload is built.
    /// </summary>
    public async Task WriteCustomActionEventAsync(
        Guid submissionId,
        Guid? tenantId,
        string customActionKey,
        string suffix,
        string? actorUserId,
        string? message,
        string? payloadJson,
        CancellationToken cancellationToken)
    {
        var ev = new FormSubmissionAuditEvent
        {
            TenantId = tenantId,
            SubmissionId = submissionId,
            // Colon-delimited key keeps custom-action events distinguishable from
            // handler-action events in the same audit log. Format:
            //   customaction:{customActionKey}:{suffix}
            EventType = $"customaction:{customActionKey}:{suffix}",
            Message = message,
            PayloadJson = payloadJson,
            ActorUserId = actorUserId,
            OccurredAt = _time.GetUtcNow(),
        };
        _db.FormSubmissionAuditEvents.Add(ev);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shares the customaction: prefix with WriteCustomActionEventAsync, so a suffix equal to an
    /// outcome code such as failed yields the same event type.
    /// </summary>
    public async Task WriteCustomActionAttemptAsync(
        Guid submissionId,
        Guid? tenantId,
        string customActionKey,
        FormActionExecutionStatus outcome,
        int attemptNumber,
        string? actorUserId,
        string? message,
        string? payloadJson,
        CancellationToken cancellationToken)
    {
        var ev = new FormSubmissionAuditEvent
        {
            TenantId = tenantId,
            SubmissionId = submissionId,
            EventType = $"customaction:{customActionKey}:{OutcomeCode(outcome)}",
            Message = message,
            PayloadJson = payloadJson ?? BuildAttemptPayload(attemptNumber, outcome),
            ActorUserId = actorUserId,
            OccurredAt = _time.GetUtcNow(),
        };
        _db.FormSubmissionAuditEvents.Add(ev);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Listed statuses map to fixed codes; any other value falls back to its lowercased enum name,
    /// with no hyphen between words as in under-review.
    /// </summary>
    internal static string StatusEventCode(FormSubmissionStatus status) => status switch
    {
        FormSubmissionStatus.Draft => "status:draft",
        FormSubmissionStatus.Submitted => "status:submitted",
        FormSubmissionStatus.UnderReview => "status:under-review",
        FormSubmissionStatus.Approved => "status:approved",
        FormSubmissionStatus.Rejected => "status:rejected",
        _ => $"status:{status.ToString().ToLowerInvariant()}",
    };

    /// <summary>
    /// Same pattern as StatusEventCode: the four listed outcomes have fixed codes, and any other
    /// value uses its lowercased name.
    /// </summary>
    internal static string OutcomeCode(FormActionExecutionStatus outcome) => outcome switch
    {
        FormActionExecutionStatus.Pending => "pending",
        FormActionExecutionStatus.Succeeded => "succeeded",
        FormActionExecutionStatus.Failed => "failed",
        FormActionExecutionStatus.Compensated => "compensated",
        _ => outcome.ToString().ToLowerInvariant(),
    };

    private static string BuildStatusPayload(FormSubmissionStatus from, FormSubmissionStatus to) =>
        JsonSerializer.Serialize(new { From = from.ToString(), To = to.ToString() });

    /// <summary>
    /// Default serializer options keep names and enum text as written: attempt 3 that Failed gives
    /// {"AttemptNumber":3,"Outcome":"Failed"}, while the event type uses lowercase failed.
    /// </summary>
    private static string BuildAttemptPayload(int attemptNumber, FormActionExecutionStatus outcome) =>
        JsonSerializer.Serialize(new { AttemptNumber = attemptNumber, Outcome = outcome.ToString() });
}
