namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>The value a submission holds for one field of its definition.</summary>
public class FormSubmissionField : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid SubmissionId { get; set; }
    public FormSubmission? Submission { get; set; }
    public Guid FieldDefinitionId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
