/*
 * Stores one field of a form definition with its key, label, free-text type, order and config;
 * each field belongs to one definition, is deleted with it and is indexed by definition and order.
 */
namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>A field of a form definition.</summary>
public class FormFieldDefinition : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid FormDefinitionId { get; set; }
    public FormDefinition? FormDefinition { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? HelpText { get; set; }
    public string? Type { get; set; }
    public int Order { get; set; }
    public bool IsRequired { get; set; }
    public string? ConfigJson { get; set; }
    public string? LabelResourceKey { get; set; }
    public string? LabelOverridesJson { get; set; }
}
