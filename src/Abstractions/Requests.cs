/*
 * Request bodies for creating and updating form definitions and for creating, editing and deciding
 * on submissions. A definition request carries the whole set of fields, actions and custom actions
 * in one body, and each child row has a nullable id; for fields, an id marks an edit of that field
 * and no id an added field. Collections default to empty, so an omitted list arrives as an empty
 * one rather than null.
 */
namespace MelnoLia.DynamicForms.Abstractions;

public sealed class CreateFormDefinitionRequest
{
    /// <summary>
    /// Fixed at creation, since the update request has no key; unique within a tenant in storage
    /// and at most 255 characters.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TitleResourceKey { get; set; }
    public string? TitleOverridesJson { get; set; }
    public bool IsPlatformGlobal { get; set; }
    public bool IsActive { get; set; }
    public List<FormFieldDefinitionRequest> Fields { get; set; } = new();
    public List<FormActionRequest> Actions { get; set; } = new();
    public List<FormCustomActionRequest> CustomActions { get; set; } = new();
}

/// <summary>The key is fixed at creation, so it is not part of an update.</summary>
public sealed class UpdateFormDefinitionRequest
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TitleResourceKey { get; set; }
    public string? TitleOverridesJson { get; set; }
    public bool IsPlatformGlobal { get; set; }
    public bool IsActive { get; set; }
    public List<FormFieldDefinitionRequest> Fields { get; set; } = new();
    public List<FormActionRequest> Actions { get; set; } = new();
    public List<FormCustomActionRequest> CustomActions { get; set; } = new();
}

/// <summary>On update, a row with an <see cref="Id"/> edits that field; one without adds a field.</summary>
public sealed class FormFieldDefinitionRequest
{
    public Guid? Id { get; set; }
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

public sealed class FormActionRequest
{
    public Guid? Id { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    /// <summary>
    /// Bound by name in the example host's JSON, whose string enum converter reads values such as
    /// "Approve".
    /// </summary>
    public FormActionTrigger Trigger { get; set; }
    public int Order { get; set; }
    public string? ConfigJson { get; set; }
    public bool IsEnabled { get; set; }
}

public sealed class FormCustomActionRequest
{
    public Guid? Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// Nullable, unlike the DTO and entity lists, so a body may omit it; an empty list means the
    /// action may run from any status.
    /// </summary>
    public List<FormSubmissionStatus>? AllowedFromStatuses { get; set; }
    public string HandlerKey { get; set; } = string.Empty;
    public string? ConfigJson { get; set; }
    public string? ButtonStyle { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? ConfirmationPrompt { get; set; }
    public bool IsEnabled { get; set; }
}

public sealed class CreateFormSubmissionRequest
{
    /// <summary>
    /// Stored as a foreign key that blocks deleting the referenced definition while this submission
    /// exists.
    /// </summary>
    public Guid FormDefinitionId { get; set; }
    /// <summary>Field values keyed by field key; unknown keys are ignored.</summary>
    public Dictionary<string, string> Values { get; set; } = new();
    public string? MetadataJson { get; set; }
}

public sealed class UpdateFormSubmissionFieldsRequest
{
    /// <summary>
    /// Keyed by field key like the create request; stored submission values are unique per
    /// submission and key, so one key names at most one value.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new();
}

/// <summary>The optional note of a submit, approve, reject or custom action.</summary>
public sealed class FormSubmissionDecisionRequest
{
    public string? Note { get; set; }
}
