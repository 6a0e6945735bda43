namespace MelnoLia.DynamicForms.Abstractions;

/// <summary>
/// Where a submission stands in its lifecycle: Draft → Submitted (→ UnderReview) → Approved or
/// Rejected; Completed is a terminal mark that an action may set.
/// </summary>
public enum FormSubmissionStatus
{
    Draft,
    Submitted,
    UnderReview,
    Approved,
    Rejected,
    Completed
}

/// <summary>The lifecycle event an action is bound to.</summary>
public enum FormActionTrigger
{
    Submit,
    Approve,
    Reject,
    CustomActionInvoked
}

/// <summary>The state of one action execution attempt.</summary>
public enum FormActionExecutionStatus
{
    Pending,
    Succeeded,
    Failed,
    Compensated
}
