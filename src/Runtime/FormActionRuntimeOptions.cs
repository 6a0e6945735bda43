/*
 * Mutable runtime settings whose defaults poll every 60 seconds, allow 5 attempts, use batches of
 * 50 and enable the reconciler.
 */
namespace MelnoLia.DynamicForms.Runtime;

public sealed class FormActionRuntimeOptions
{
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(60);
    public int MaxAttempts { get; set; } = 5;
    public int BatchSize { get; set; } = 50;
    public bool ReconcilerEnabled { get; set; } = true;
}
