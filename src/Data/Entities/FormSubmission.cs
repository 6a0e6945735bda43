using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>An instance of a form definition filled in by a user.</summary>
public class FormSubmission : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid FormDefinitionId { get; set; }
    public FormDefinition? FormDefinition { get; set; }
    public string? FormKey { get; set; }
    public string? SubmittedByUserId { get; set; }
    public FormSubmissionStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public DateTimeOffset? DecisionAt { get; set; }
    public string? DecisionByUserId { get; set; }
    public string? DecisionNote { get; set; }
    /// <summary>JSON object the handlers use to remember what they created upstream.</summary>
    public string? MetadataJson { get; set; }

    public List<FormSubmissionField> Fields { get; set; } = new();
    public List<FormSubmissionAuditEvent> AuditEvents { get; set; } = new();
    public List<FormActionExecution> ActionExecutions { get; set; } = new();
}
