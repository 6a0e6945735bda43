/*
 * Immutable counts of one action run's outcomes, with a list of execution row ids alongside them.
 */
using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Runtime;

public sealed record FormActionRunSummary(
    int Succeeded,
    int Failed,
    int Skipped,
    int Compensated,
    IReadOnlyList<Guid> ExecutionRowIds)
{
    public static FormActionRunSummary Empty { get; } = new(0, 0, 0, 0, Array.Empty<Guid>());

    /// <summary>
    /// Sums the four counters only; ExecutionRowIds is not counted, so its length can differ from
    /// Total.
    /// </summary>
    public int Total => Succeeded + Failed + Skipped + Compensated;
}
