using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>
/// One attempt of an action on a submission. A lifecycle action sets <see cref="FormActionId"/>; a
/// custom action sets <see cref="FormCustomActionId"/> and <see cref="CustomActionKey"/>.
/// </summary>
public class FormActionExecution : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid SubmissionId { get; set; }
    public FormSubmission? Submission { get; set; }
    public Guid? FormActionId { get; set; }
    public FormAction? FormAction { get; set; }
    public Guid? FormCustomActionId { get; set; }
    public FormCustomAction? FormCustomAction { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    public FormActionTrigger Trigger { get; set; }
    public int AttemptNumber { get; set; }
    public FormActionExecutionStatus Status { get; set; }
    public string? OutputJson { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>What started the attempt: a trigger, a custom action or a retry.</summary>
    public string? Source { get; set; }
    public string CustomActionKey { get; set; } = string.Empty;
}
