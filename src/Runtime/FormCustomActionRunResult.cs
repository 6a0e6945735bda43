/*
 * Result of dispatching a custom action: the three refusal factories carry a reason with an empty
 * summary, while Ran carries the real summary and leaves Reason null.
 */
namespace MelnoLia.DynamicForms.Runtime;

public sealed record FormCustomActionRunResult(
    CustomActionDispatchOutcome Outcome,
    FormActionRunSummary Summary,
    string? Reason)
{
    /// <summary>
    /// Every refusal reuses the shared FormActionRunSummary.Empty instance, so its Total is zero
    /// and it lists no row ids.
    /// </summary>
    public static FormCustomActionRunResult NotFound(string reason) =>
        new(CustomActionDispatchOutcome.NotFound, FormActionRunSummary.Empty, reason);

    public static FormCustomActionRunResult Disabled(string reason) =>
        new(CustomActionDispatchOutcome.Disabled, FormActionRunSummary.Empty, reason);

    public static FormCustomActionRunResult InvalidTransition(string reason) =>
        new(CustomActionDispatchOutcome.InvalidTransition, FormActionRunSummary.Empty, reason);

    public static FormCustomActionRunResult Ran(FormActionRunSummary summary) =>
        new(CustomActionDispatchOutcome.Ran, summary, Reason: null);
}
