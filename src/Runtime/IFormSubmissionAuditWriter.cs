using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Runtime;

public interface IFormSubmissionAuditWriter
{
    /// <summary>
    /// The tenant id is passed through so audit rows carry the same scope as the submission, null
    /// for global ones.
    /// </summary>
    Task WriteStatusTransitionAsync(Guid submissionId, Guid? tenantId, FormSubmissionStatus from, FormSubmissionStatus to, string? actorUserId, string message, string? payloadJson, CancellationToken cancellationToken);
    /// <summary>
    /// The attempt number distinguishes retries of the same handler on one submission, so each
    /// retry writes its own row.
    /// </summary>
    Task WriteActionAttemptAsync(Guid submissionId, Guid? tenantId, string handlerKey, FormActionExecutionStatus outcome, int attemptNumber, string? actorUserId, string message, string? payloadJson, CancellationToken cancellationToken);

    /// <summary>
    /// Writes a submission audit event for a custom action trigger identified by
    /// <paramref name="customActionKey"/> and <paramref name="suffix"/>.
    /// </summary>
    Task WriteCustomActionEventAsync(Guid submissionId, Guid? tenantId, string customActionKey, string suffix, string? actorUserId, string message, string? payloadJson, CancellationToken cancellationToken);

    /// <summary>
    /// Writes an action attempt row tagged with the custom workflow action key that triggered it.
    /// </summary>
    Task WriteCustomActionAttemptAsync(Guid submissionId, Guid? tenantId, string customActionKey, FormActionExecutionStatus outcome, int attemptNumber, string? actorUserId, string message, string? payloadJson, CancellationToken cancellationToken);
}
