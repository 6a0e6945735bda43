/*
 * Plain settable shapes that carry form definitions with their fields, trigger-bound actions and
 * custom actions, plus submissions, recorded action attempts and the handler keys the runtime can
 * dispatch to. Lists and dictionaries start empty and required strings start empty, so a reader
 * never meets a null collection. Handlers receive the action and submission shapes through the
 * execution context, which is how an action's config JSON and a submission's values reach them.
 */
namespace MelnoLia.DynamicForms.Abstractions;

/// <summary>A form definition with its fields, lifecycle actions and custom actions.</summary>
public sealed class FormDefinitionDto
{
    public Guid Id { get; set; }
    /// <summary>Null for a platform-global form.</summary>
    public Guid? TenantId { get; set; }
    /// <summary>
    /// Unique per tenant in storage through the (TenantId, Key) index, so two tenants may each
    /// define a form with the same key; stored up to 255 characters.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TitleResourceKey { get; set; }
    public string? TitleOverridesJson { get; set; }
    public bool IsPlatformGlobal { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<FormFieldDefinitionDto> Fields { get; set; } = new();
    public List<FormActionDto> Actions { get; set; } = new();
    public List<FormCustomActionDto> CustomActions { get; set; } = new();
}

public sealed class FormFieldDefinitionDto
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? HelpText { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Storage indexes fields by (FormDefinitionId, Order) without uniqueness, so two fields of one
    /// form may share an Order value.
    /// </summary>
    public int Order { get; set; }
    public bool IsRequired { get; set; }
    public string? ConfigJson { get; set; }
    public string? LabelResourceKey { get; set; }
    public string? LabelOverridesJson { get; set; }
}

/// <summary>A handler bound to a lifecycle trigger; <see cref="ConfigJson"/> is the handler's config.</summary>
public sealed class FormActionDto
{
    public Guid Id { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the enum's integer value (Submit 0, Approve 1, Reject 2, CustomActionInvoked 3),
    /// so reordering the enum would change what stored rows mean.
    /// </summary>
    public FormActionTrigger Trigger { get; set; }
    /// <summary>
    /// Actions of one form and trigger are indexed by (FormDefinitionId, Trigger, Order); the
    /// entity runs them in Order, and equal values are not rejected.
    /// </summary>
    public int Order { get; set; }
    public string? ConfigJson { get; set; }
    public bool IsEnabled { get; set; }
}

public sealed class FormCustomActionDto
{
    public Guid Id { get; set; }
    public Guid FormDefinitionId { get; set; }
    /// <summary>
    /// Unique within one form definition through the (FormDefinitionId, Key) index.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>Empty means the action may run from any status.</summary>
    public List<FormSubmissionStatus> AllowedFromStatuses { get; set; } = new();
    /// <summary>
    /// Runs with the CustomActionInvoked trigger, and its attempts are recorded with this action's
    /// key as CustomActionKey.
    /// </summary>
    public string HandlerKey { get; set; } = string.Empty;
    public string? ConfigJson { get; set; }
    public string? ButtonStyle { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? ConfirmationPrompt { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>A submission with its field values keyed by field key.</summary>
public sealed class FormSubmissionDto
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid FormDefinitionId { get; set; }
    public string? FormKey { get; set; }
    public string? SubmittedByUserId { get; set; }
    public FormSubmissionStatus Status { get; set; }
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive: "Email" and "email" are two entries. Values
    /// may be null, matching the nullable stored value column.
    /// </summary>
    public Dictionary<string, string?> Values { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public DateTimeOffset? DecisionAt { get; set; }
    public string? DecisionByUserId { get; set; }
    public string? DecisionNote { get; set; }
    public string? MetadataJson { get; set; }
}

/// <summary>One recorded attempt of an action on a submission.</summary>
public sealed class FormActionExecutionDto
{
    public Guid Id { get; set; }
    public Guid SubmissionId { get; set; }
    public Guid? FormActionId { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    public FormActionTrigger Trigger { get; set; }
    /// <summary>
    /// Storage allows one row per submission, handler key, custom action key and attempt number, so
    /// repeated attempts of one handler on one submission must differ here, e.g. 1 and 2.
    /// </summary>
    public int AttemptNumber { get; set; }
    /// <summary>
    /// Stored as an integer: Pending 0, Succeeded 1, Failed 2, Compensated 3.
    /// </summary>
    public FormActionExecutionStatus Status { get; set; }
    public string? OutputJson { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? Source { get; set; }
    public string? CustomActionKey { get; set; }
    public Guid? FormCustomActionId { get; set; }
}

/// <summary>A handler key the runtime can dispatch to.</summary>
public sealed class RegisteredHandlerDto
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? ConfigSchemaHint { get; set; }
}
