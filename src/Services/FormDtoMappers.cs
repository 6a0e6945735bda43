/*
 * Converts the forms data entities into their DTO counterparts, mostly by copying properties
 * one-to-one with a few normalisations. The definition mapper calls the field, action and
 * custom-action overloads through method groups, which C# resolves by element type. It also
 * imposes a stable display order on each child list. Submission values are flattened from field
 * rows into a dictionary, and the execution mapper turns an empty custom-action key into null.
 */
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data.Entities;

namespace MelnoLia.DynamicForms.Services;

internal static class FormDtoMappers
{
    public static FormDefinitionDto ToDto(FormDefinition entity)
    {
        return new FormDefinitionDto
        {
            Id = entity.Id,
            TenantId = entity.TenantId,
            Key = entity.Key,
            Title = entity.Title,
            Description = entity.Description,
            TitleResourceKey = entity.TitleResourceKey,
            TitleOverridesJson = entity.TitleOverridesJson,
            IsPlatformGlobal = entity.IsPlatformGlobal,
            IsActive = entity.IsActive,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            Fields = entity.Fields
                .OrderBy(f => f.Order)
                .Select(ToDto)
                .ToList(),
            Actions = entity.Actions
                .OrderBy(a => a.Trigger)
                .ThenBy(a => a.Order)
                .Select(ToDto)
                .ToList(),
            CustomActions = entity.CustomActions
                .OrderBy(a => a.Order)
                .Select(ToDto)
                .ToList(),
        };
    }

    public static FormFieldDefinitionDto ToDto(FormFieldDefinition entity) =>
        new()
        {
            Id = entity.Id,
            Key = entity.Key,
            Label = entity.Label,
            HelpText = entity.HelpText,
            Type = entity.Type,
            Order = entity.Order,
            IsRequired = entity.IsRequired,
            ConfigJson = entity.ConfigJson,
            LabelResourceKey = entity.LabelResourceKey,
            LabelOverridesJson = entity.LabelOverridesJson,
        };

    public static FormActionDto ToDto(FormAction entity) =>
        new()
        {
            Id = entity.Id,
            HandlerKey = entity.HandlerKey,
            Trigger = entity.Trigger,
            Order = entity.Order,
            ConfigJson = entity.ConfigJson,
            IsEnabled = entity.IsEnabled,
        };

    public static FormCustomActionDto ToDto(FormCustomAction entity) =>
        new()
        {
            Id = entity.Id,
            FormDefinitionId = entity.FormDefinitionId,
            Key = entity.Key,
            Label = entity.Label,
            Icon = entity.Icon,
            Order = entity.Order,
            IsDefault = entity.IsDefault,
            AllowedFromStatuses = entity.AllowedFromStatuses.ToList(),
            HandlerKey = entity.HandlerKey,
            ConfigJson = entity.ConfigJson,
            ButtonStyle = entity.ButtonStyle,
            RequiresConfirmation = entity.RequiresConfirmation,
            ConfirmationPrompt = entity.ConfirmationPrompt,
            IsEnabled = entity.IsEnabled,
        };

    public static FormSubmissionDto ToDto(FormSubmission entity) =>
        new()
        {
            Id = entity.Id,
            TenantId = entity.TenantId ?? Guid.Empty,
            FormDefinitionId = entity.FormDefinitionId,
            FormKey = entity.FormKey,
            SubmittedByUserId = entity.SubmittedByUserId,
            Status = entity.Status,
            Values = entity.Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal),
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            SubmittedAt = entity.SubmittedAt,
            DecisionAt = entity.DecisionAt,
            DecisionByUserId = entity.DecisionByUserId,
            DecisionNote = entity.DecisionNote,
            MetadataJson = entity.MetadataJson,
        };

    public static FormActionExecutionDto ToDto(FormActionExecution entity) =>
        new()
        {
            Id = entity.Id,
            SubmissionId = entity.SubmissionId,
            FormActionId = entity.FormActionId,
            HandlerKey = entity.HandlerKey,
            Trigger = entity.Trigger,
            AttemptNumber = entity.AttemptNumber,
            Status = entity.Status,
            OutputJson = entity.OutputJson,
            ErrorMessage = entity.ErrorMessage,
            ErrorCode = entity.ErrorCode,
            StartedAt = entity.StartedAt,
            CompletedAt = entity.CompletedAt,
            Source = entity.Source,
            CustomActionKey = string.IsNullOrEmpty(entity.CustomActionKey) ? null : entity.CustomActionKey,
            FormCustomActionId = entity.FormCustomActionId,
        };
}
