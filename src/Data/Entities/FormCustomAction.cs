using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>
/// A named action a user can invoke on a submission; it runs its handler once with the
/// <see cref="FormActionTrigger.CustomActionInvoked"/> trigger.
/// </summary>
public class FormCustomAction : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid FormDefinitionId { get; set; }
    public FormDefinition? FormDefinition { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>Empty means the action may run from any status.</summary>
    public List<FormSubmissionStatus> AllowedFromStatuses { get; set; } = new();
    public string HandlerKey { get; set; } = string.Empty;
    public string? ConfigJson { get; set; }
    public string? ButtonStyle { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? ConfirmationPrompt { get; set; }
    public bool IsEnabled { get; set; }
}
