/*
 * Records one timestamped entry of a submission's trail with an event type, message, JSON payload
 * and acting user; entries are deleted with their submission and indexed by submission and time.
 */
namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>One entry of a submission's audit trail, such as <c>status:approved</c>.</summary>
public class FormSubmissionAuditEvent : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid SubmissionId { get; set; }
    public FormSubmission? Submission { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string? PayloadJson { get; set; }
    public string? ActorUserId { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
}
