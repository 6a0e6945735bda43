using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Runtime;

public interface IFormActionRunner
{
    /// <summary>
    /// Run the actions of submission <paramref name="submissionId"/> bound to <paramref name="trigger"/>.
    /// <paramref name="actorUserId"/> is the user id that triggered the lifecycle transition.
    /// </summary>
    Task<FormActionRunSummary> ExecuteAsync(Guid submissionId, FormActionTrigger trigger, string? actorUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Retry one specific prior action execution row.
    /// </summary>
    Task<FormActionRunSummary> RetryActionAsync(Guid executionId, CancellationToken cancellationToken);

    /// <summary>
    /// Fires the custom workflow action identified by <paramref name="customActionKey"/>
    /// with an optional <paramref name="note"/>.
    /// </summary>
    Task<FormCustomActionRunResult> ExecuteCustomAsync(Guid submissionId, string customActionKey, string? actorUserId, string? note, CancellationToken cancellationToken);
}

/// <summary>
/// Mirrors the lifecycle outcomes, with Ran as the counterpart of Success.
/// </summary>
public enum CustomActionDispatchOutcome
{
    Ran,
    NotFound,
    Disabled,
    InvalidTransition
}
