namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>
/// A form: its fields, the actions bound to lifecycle triggers and its custom actions. A null
/// <see cref="TenantId"/> with <see cref="IsPlatformGlobal"/> set makes it visible to every tenant.
/// </summary>
public class FormDefinition : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TitleResourceKey { get; set; }
    public string? TitleOverridesJson { get; set; }
    public bool IsPlatformGlobal { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public List<FormFieldDefinition> Fields { get; set; } = new();
    public List<FormAction> Actions { get; set; } = new();
    public List<FormCustomAction> CustomActions { get; set; } = new();
}
