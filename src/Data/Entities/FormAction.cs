using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>A handler bound to a lifecycle trigger of a form, run in <see cref="Order"/>.</summary>
public class FormAction : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid FormDefinitionId { get; set; }
    public FormDefinition? FormDefinition { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    public FormActionTrigger Trigger { get; set; }
    public int Order { get; set; }
    public string? ConfigJson { get; set; }
    public bool IsEnabled { get; set; }
}
