namespace MelnoLia.DynamicForms.Services;

public interface IFormSubmissionLifecycleService
{
    /// <summary>
    /// Submits the submission. The optional <paramref name="note"/> lets callers attach a reason.
    /// </summary>
    Task<FormSubmissionLifecycleResult> SubmitAsync(Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken);

    /// <summary>Approves the submission.</summary>
    Task<FormSubmissionLifecycleResult> ApproveAsync(Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken);

    /// <summary>Rejects the submission.</summary>
    Task<FormSubmissionLifecycleResult> RejectAsync(Guid submissionId, string? actorUserId, string? note, CancellationToken cancellationToken);

    /// <summary>
    /// Fires the custom workflow action identified by <paramref name="customActionKey"/>
    /// with the supplied <paramref name="note"/>.
    /// </summary>
    Task<FormSubmissionLifecycleResult> InvokeCustomActionAsync(Guid submissionId, string customActionKey, string? actorUserId, string? note, CancellationToken cancellationToken);
}

/// <summary>
/// NotFound, InvalidTransition and Disabled are the non-success outcomes; Disabled arises for
/// custom actions that are turned off.
/// </summary>
public enum FormSubmissionLifecycleOutcome
{
    Success,
    NotFound,
    InvalidTransition,
    Disabled
}
