using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Runtime;

namespace MelnoLia.DynamicForms.Services;

/// <summary>
/// Typed result of a submission lifecycle operation, so callers can tell ids that are
/// not visible to the current tenant apart from invalid state transitions.
/// </summary>
public sealed class FormSubmissionLifecycleResult
{
    /// <summary>
    /// Always set. Submission and RunSummary are filled only by Success and stay null for every
    /// other outcome.
    /// </summary>
    public FormSubmissionLifecycleOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public FormSubmissionDto? Submission { get; init; }
    public FormActionRunSummary? RunSummary { get; init; }

    /// <summary>
    /// Uses one fixed message for unknown ids and for ids owned by another tenant, so the reply
    /// does not show which case applies.
    /// </summary>
    public static FormSubmissionLifecycleResult NotFound() => new()
    {
        Outcome = FormSubmissionLifecycleOutcome.NotFound,
        Message = "Submission not found or not visible to the current tenant."
    };

    public static FormSubmissionLifecycleResult InvalidTransition(string message) => new()
    {
        Outcome = FormSubmissionLifecycleOutcome.InvalidTransition,
        Message = message
    };

    public static FormSubmissionLifecycleResult Disabled(string message) => new()
    {
        Outcome = FormSubmissionLifecycleOutcome.Disabled,
        Message = message
    };

    /// <summary>
    /// The only factory that sets Submission and RunSummary. NotFound, InvalidTransition and
    /// Disabled carry just a message.
    /// </summary>
    public static FormSubmissionLifecycleResult Success(
        FormSubmissionDto submission,
        FormActionRunSummary summary) => new()
    {
        Outcome = FormSubmissionLifecycleOutcome.Success,
        Submission = submission,
        RunSummary = summary
    };
}
