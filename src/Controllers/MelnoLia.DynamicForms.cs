/*
 * Serves authenticated create, read, update and delete endpoints for dynamic form definitions,
 * each owning child collections of fields, lifecycle actions and custom actions. Create and Update
 * follow the same order: reject a missing body or disallowed platform-global access, validate the
 * action lists, resolve the tenant scope, map the request onto EF Core entities, then save once.
 * Create builds every child fresh with the resolved TenantId. Update loads the tracked graph
 * through LoadAsync and upserts each child collection by Id, so rows the request omits are removed
 * from the collection. Platform-global forms carry a null TenantId, and only a super admin may
 * create, edit, rescope or delete them.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Controllers;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms.Controllers;

[ApiController]
[Authorize]
[Route("api/dynamicforms/definitions")]
public sealed class FormDefinitionsController : ControllerBase
{
    private readonly DynamicFormsDbContext _db;
    /// <summary>
    /// Supplies both the current tenant Id used to scope new rows and the IsSuperAdmin flag that
    /// gates platform-global operations.
    /// </summary>
    private readonly IDynamicFormsTenantContext _tenant;
    /// <summary>
    /// Clock read for CreatedAt and UpdatedAt. Create takes one reading for both, so a new form
    /// starts with the two timestamps equal.
    /// </summary>
    private readonly TimeProvider _time;

    public FormDefinitionsController(
        DynamicFormsDbContext db,
        IDynamicFormsTenantContext tenant,
        TimeProvider time)
    {
        _db = db;
        _tenant = tenant;
        _time = time;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<FormDefinitionDto>>> List(
        [FromQuery] bool includePlatformGlobal = true,
        CancellationToken cancellationToken = default)
    {
        // Eager-loads all three child collections for the DTO mapping that follows the query.
        IQueryable<FormDefinition> query = _db.FormDefinitions
            .Include(d => d.Fields)
            .Include(d => d.Actions)
            .Include(d => d.CustomActions)
            .AsQueryable();

        // Excluding platform-global forms relies on them having a null TenantId, which is how
        // Create and Update store that scope.
        if (!includePlatformGlobal)
        {
            query = query.Where(d => d.TenantId != null);
        }

        // The split query avoids multiplying each form row across its three child collections.
        // AsNoTracking fits because the list is only read and mapped, never saved.
        var entities = await query
            .OrderBy(d => d.Title)
            .AsSplitQuery()
            .AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return Ok(entities.Select(FormDtoMappers.ToDto).ToList());
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<FormDefinitionDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        // An unknown Id yields 404. A non-Guid segment never reaches here, because the route
        // constraint does not match it.
        var entity = await LoadAsync(id, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return NotFound();
        }

        return Ok(FormDtoMappers.ToDto(entity));
    }

    [HttpPost]
    public async Task<ActionResult<FormDefinitionDto>> Create(
        [FromBody] CreateFormDefinitionRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return BadRequest("Request body is required.");
        }

        // Authorization is checked before field validation, so a non-super-admin asking for a
        // platform-global form gets 403 even if Key or Title is also missing.
        if (request.IsPlatformGlobal && !_tenant.IsSuperAdmin)
        {
            return Forbid();
        }

        // Whitespace-only values count as missing. Description and the other optional text fields
        // are not checked.
        if (string.IsNullOrWhiteSpace(request.Key) || string.IsNullOrWhiteSpace(request.Title))
        {
            return BadRequest("Key and Title are required.");
        }

        // Both list validators return the first problem found as a message, or null when the list
        // passes. The first non-null result ends the request with 400 before anything touches the
        // database.
        var triggerError = RejectInvalidLifecycleTrigger(request.Actions);
        if (triggerError is not null)
        {
            return BadRequest(triggerError);
        }

        var customActionsError = ValidateCustomActions(request.CustomActions);
        if (customActionsError is not null)
        {
            return BadRequest(customActionsError);
        }

        var now = _time.GetUtcNow();
        // Example: IsPlatformGlobal true gives a null TenantId whatever tenant the caller is in.
        // False with no current tenant also gives null, which the next check turns into 400, so a
        // tenant form is never stored looking global.
        var tenantId = request.IsPlatformGlobal ? (Guid?)null : _tenant.CurrentTenantId;
        if (!request.IsPlatformGlobal && tenantId is null)
        {
            return BadRequest("Cannot create a tenant-scoped form definition without a tenant context.");
        }

        // Existence is checked before insert, so a duplicate key in the same scope yields 409
        // instead of a database error. The key is compared trimmed, as it is stored.
        var exists = await _db.FormDefinitions.AnyAsync(
            d => d.TenantId == tenantId && d.Key == request.Key.Trim(), cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            return Conflict($"A form definition with key '{request.Key}' already exists in this scope.");
        }

        // Key and Title are stored trimmed. Description, the resource key and the overrides JSON
        // are stored exactly as sent.
        var entity = new FormDefinition
        {
            TenantId = tenantId,
            Key = request.Key.Trim(),
            Title = request.Title.Trim(),
            Description = request.Description,
            TitleResourceKey = request.TitleResourceKey,
            TitleOverridesJson = request.TitleOverridesJson,
            IsPlatformGlobal = request.IsPlatformGlobal,
            IsActive = request.IsActive,
            CreatedAt = now,
            UpdatedAt = now,
        };

        // Children take the same tenantId as the parent, so a platform-global form has
        // platform-global rows throughout.
        ApplyFieldsAndActions(entity, request.Fields, request.Actions, tenantId);
        ApplyCustomActions(entity, request.CustomActions, tenantId);

        // One SaveChangesAsync inserts the form and all its children together. entity.Id is read
        // only after saving, to build the route values.
        _db.FormDefinitions.Add(entity);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var dto = FormDtoMappers.ToDto(entity);
        // Responds 201 with the mapped definition as the body and a Location that points at
        // GetById for the new Id.
        return CreatedAtAction(nameof(GetById), new { id = entity.Id }, dto);
    }

    [HttpPut("{id:guid}")]
    public async Task<ActionResult<FormDefinitionDto>> Update(
        Guid id,
        [FromBody] UpdateFormDefinitionRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return BadRequest("Request body is required.");
        }

        // Only Title is required here. The form's Key is never read from the update request, so it
        // stays as it was at creation.
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return BadRequest("Title is required.");
        }

        var entity = await LoadAsync(id, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return NotFound();
        }

        // There are two separate gates: a global form can only be edited by a super admin, and
        // only a super admin may flip the scope in either direction. Example: a tenant admin
        // sending IsPlatformGlobal false for a tenant form passes both, while sending true gets
        // 403.
        if (entity.IsPlatformGlobal && !_tenant.IsSuperAdmin)
        {
            return Forbid();
        }

        if (request.IsPlatformGlobal != entity.IsPlatformGlobal && !_tenant.IsSuperAdmin)
        {
            return Forbid();
        }

        var triggerError = RejectInvalidLifecycleTrigger(request.Actions);
        if (triggerError is not null)
        {
            return BadRequest(triggerError);
        }

        var customActionsError = ValidateCustomActions(request.CustomActions);
        if (customActionsError is not null)
        {
            return BadRequest(customActionsError);
        }

        // Changing scope moves the form and its existing children to the TenantId that Create
        // would give them, with the same tenant-context and duplicate-key checks.
        if (request.IsPlatformGlobal != entity.IsPlatformGlobal)
        {
            var tenantId = request.IsPlatformGlobal ? (Guid?)null : _tenant.CurrentTenantId;
            if (!request.IsPlatformGlobal && tenantId is null)
            {
                return BadRequest("Cannot make a form definition tenant-scoped without a tenant context.");
            }

            var exists = await _db.FormDefinitions.AnyAsync(
                d => d.TenantId == tenantId && d.Key == entity.Key, cancellationToken).ConfigureAwait(false);
            if (exists)
            {
                return Conflict($"A form definition with key '{entity.Key}' already exists in this scope.");
            }

            entity.TenantId = tenantId;
            foreach (var field in entity.Fields)
            {
                field.TenantId = tenantId;
            }

            foreach (var action in entity.Actions)
            {
                action.TenantId = tenantId;
            }

            foreach (var customAction in entity.CustomActions)
            {
                customAction.TenantId = tenantId;
            }
        }

        // Scalar values are overwritten wholesale, so a null Description or null overrides JSON in
        // the request clears the stored value.
        entity.Title = request.Title.Trim();
        entity.Description = request.Description;
        entity.TitleResourceKey = request.TitleResourceKey;
        entity.TitleOverridesJson = request.TitleOverridesJson;
        entity.IsActive = request.IsActive;
        // The TenantId was moved with the flag above, so children added below take the new scope.
        entity.IsPlatformGlobal = request.IsPlatformGlobal;
        entity.UpdatedAt = _time.GetUtcNow();

        // Each Replace call removes the rows the request omits, updates matched rows in place and
        // adds rows that have no Id. An empty list therefore clears that collection.
        ReplaceFields(entity, request.Fields);
        ReplaceActions(entity, request.Actions);
        ReplaceCustomActions(entity, request.CustomActions);

        // The scalar edits, the scope move and all child changes are saved in a single
        // SaveChangesAsync call.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Ok(FormDtoMappers.ToDto(entity));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var entity = await LoadAsync(id, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return NotFound();
        }

        // Only platform-global forms require the super-admin flag to delete. Any authorized caller
        // whose request loads a tenant form reaches Remove.
        if (entity.IsPlatformGlobal && !_tenant.IsSuperAdmin)
        {
            return Forbid();
        }

        _db.FormDefinitions.Remove(entity);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return NoContent();
    }

    /// <summary>
    /// Returns a tracked graph with all three child collections, so Update and Delete can change or
    /// remove it and then save. Null means no form with that Id was found.
    /// </summary>
    private async Task<FormDefinition?> LoadAsync(Guid id, CancellationToken cancellationToken)
    {
        // AsSplitQuery: loads Fields, Actions, and CustomActions with one query
        // per included navigation instead of a single joined statement that
        // multiplies each parent row across its child collections.
        return await _db.FormDefinitions
            .Include(d => d.Fields)
            .Include(d => d.Actions)
            .Include(d => d.CustomActions)
            .AsSplitQuery()
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects an authored <see cref="FormAction"/> that targets the reserved
    /// <see cref="FormActionTrigger.CustomActionInvoked"/> trigger — a custom
    /// action must be authored through
    /// <see cref="CreateFormDefinitionRequest.CustomActions"/> /
    /// <see cref="UpdateFormDefinitionRequest.CustomActions"/>, never through
    /// <c>Actions</c>.
    /// </summary>
    private static string? RejectInvalidLifecycleTrigger(IEnumerable<FormActionRequest> actions)
    {
        // Stops at the first action that uses the reserved trigger. An empty list passes.
        foreach (var action in actions)
        {
            if (action.Trigger == FormActionTrigger.CustomActionInvoked)
            {
                return $"FormActionRequest.Trigger '{FormActionTrigger.CustomActionInvoked}' is not authorable on lifecycle Actions — author it as a FormCustomActionRequest instead.";
            }
        }

        return null;
    }

    /// <summary>
    /// Rejects an obviously-malformed <see cref="FormCustomActionRequest"/> list
    /// (a blank key/label/handler key, a duplicate key) before any entity mapping.
    /// </summary>
    private static string? ValidateCustomActions(IEnumerable<FormCustomActionRequest> customActions)
    {
        // Ordinal comparison makes keys case-sensitive, so "approve" and "Approve" both pass as
        // distinct keys. Keys are compared as sent, untrimmed.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in customActions)
        {
            // Checks run per item in order, so the returned message describes only the first bad
            // item. A blank key is reported before a duplicate could be.
            if (string.IsNullOrWhiteSpace(action.Key) || string.IsNullOrWhiteSpace(action.Label))
            {
                return "FormCustomActionRequest.Key and Label are required.";
            }

            if (string.IsNullOrWhiteSpace(action.HandlerKey))
            {
                return $"FormCustomActionRequest '{action.Key}' is missing HandlerKey.";
            }

            // HashSet.Add returns false on a second occurrence of a key, which detects the
            // duplicate in the same single pass.
            if (!seenKeys.Add(action.Key))
            {
                return $"Duplicate FormCustomActionRequest key '{action.Key}'; keys must be unique within a form.";
            }
        }

        return null;
    }

    private static void ApplyFieldsAndActions(
        FormDefinition entity,
        List<FormFieldDefinitionRequest> fields,
        List<FormActionRequest> actions,
        Guid? tenantId)
    {
        // Fields and actions are copied as sent, with no check of field keys or order values. Only
        // the tenant scope comes from the caller.
        foreach (var field in fields)
        {
            entity.Fields.Add(new FormFieldDefinition
            {
                TenantId = tenantId,
                Key = field.Key,
                Label = field.Label,
                HelpText = field.HelpText,
                Type = field.Type,
                Order = field.Order,
                IsRequired = field.IsRequired,
                ConfigJson = field.ConfigJson,
                LabelResourceKey = field.LabelResourceKey,
                LabelOverridesJson = field.LabelOverridesJson,
            });
        }

        foreach (var action in actions)
        {
            entity.Actions.Add(new FormAction
            {
                TenantId = tenantId,
                HandlerKey = action.HandlerKey,
                Trigger = action.Trigger,
                Order = action.Order,
                ConfigJson = action.ConfigJson,
                IsEnabled = action.IsEnabled,
            });
        }
    }

    /// <summary>
    /// Replaces a form definition's <see cref="FormDefinition.Fields"/>, upserting
    /// by <see cref="FormFieldDefinitionRequest.Id"/>: a row whose Id matches an
    /// existing one updates that row in place, so its database Id stays stable
    /// across edits even when the <see cref="FormFieldDefinition.Key"/> itself
    /// changed; every existing row no longer referenced by any requested row is
    /// deleted. Rows with no Id are added new.
    /// </summary>
    private void ReplaceFields(FormDefinition entity, List<FormFieldDefinitionRequest> requested)
    {
        // A request row without an Id never protects an existing row: an existing row survives
        // only if its Id appears in the request. Example: existing rows A, B and C with a request
        // of [Id A, no Id] removes B and C, updates A and adds one new row.
        var keepIds = requested.Where(r => r.Id is not null).Select(r => r.Id!.Value).ToHashSet();
        // ToList snapshots the rows to remove first, because removing from entity.Fields while
        // enumerating it directly would throw.
        foreach (var removed in entity.Fields.Where(f => !keepIds.Contains(f.Id)).ToList())
        {
            entity.Fields.Remove(removed);
        }

        foreach (var field in requested)
        {
            if (field.Id is { } existingId)
            {
                var existing = entity.Fields.FirstOrDefault(f => f.Id == existingId);
                // A requested Id that matches no existing row is skipped: nothing is updated and
                // nothing is added for it.
                if (existing is not null)
                {
                    existing.Key = field.Key;
                    existing.Label = field.Label;
                    existing.HelpText = field.HelpText;
                    existing.Type = field.Type;
                    existing.Order = field.Order;
                    existing.IsRequired = field.IsRequired;
                    existing.ConfigJson = field.ConfigJson;
                    existing.LabelResourceKey = field.LabelResourceKey;
                    existing.LabelOverridesJson = field.LabelOverridesJson;
                }
            }
            else
            {
                // New rows take entity.TenantId, which Update has already moved for a scope
                // change, so they land in the form's current scope.
                entity.Fields.Add(new FormFieldDefinition
                {
                    TenantId = entity.TenantId,
                    Key = field.Key,
                    Label = field.Label,
                    HelpText = field.HelpText,
                    Type = field.Type,
                    Order = field.Order,
                    IsRequired = field.IsRequired,
                    ConfigJson = field.ConfigJson,
                    LabelResourceKey = field.LabelResourceKey,
                    LabelOverridesJson = field.LabelOverridesJson,
                });
            }
        }
    }

    /// <summary>
    /// Replaces a form definition's <see cref="FormDefinition.Actions"/>,
    /// upserting by <see cref="FormActionRequest.Id"/> the same way
    /// <see cref="ReplaceFields"/> does — editing a single lifecycle action does
    /// not delete and re-add every other row, so an unrelated row keeps
    /// its database Id across edits.
    /// </summary>
    private void ReplaceActions(FormDefinition entity, List<FormActionRequest> requested)
    {
        var keepIds = requested.Where(r => r.Id is not null).Select(r => r.Id!.Value).ToHashSet();
        // The snapshot with ToList is needed here for the same reason as in ReplaceFields.
        foreach (var removed in entity.Actions.Where(a => !keepIds.Contains(a.Id)).ToList())
        {
            entity.Actions.Remove(removed);
        }

        foreach (var action in requested)
        {
            if (action.Id is { } existingId)
            {
                // As with fields, an Id that matches no existing action neither updates nor adds a
                // row.
                var existing = entity.Actions.FirstOrDefault(a => a.Id == existingId);
                if (existing is not null)
                {
                    existing.HandlerKey = action.HandlerKey;
                    existing.Trigger = action.Trigger;
                    existing.Order = action.Order;
                    existing.ConfigJson = action.ConfigJson;
                    existing.IsEnabled = action.IsEnabled;
                }
            }
            else
            {
                entity.Actions.Add(new FormAction
                {
                    TenantId = entity.TenantId,
                    HandlerKey = action.HandlerKey,
                    Trigger = action.Trigger,
                    Order = action.Order,
                    ConfigJson = action.ConfigJson,
                    IsEnabled = action.IsEnabled,
                });
            }
        }
    }

    /// <summary>
    /// Called only from Create, with the tenantId resolved there. The keys, labels and handler keys
    /// have already passed ValidateCustomActions.
    /// </summary>
    private static void ApplyCustomActions(FormDefinition entity, List<FormCustomActionRequest> customActions, Guid? tenantId)
    {
        foreach (var customAction in customActions)
        {
            entity.CustomActions.Add(new FormCustomAction
            {
                TenantId = tenantId,
                Key = customAction.Key,
                Label = customAction.Label,
                Icon = customAction.Icon,
                Order = customAction.Order,
                IsDefault = customAction.IsDefault,
                AllowedFromStatuses = customAction.AllowedFromStatuses?.ToList() ?? [],
                HandlerKey = customAction.HandlerKey,
                ConfigJson = customAction.ConfigJson,
                ButtonStyle = customAction.ButtonStyle,
                RequiresConfirmation = customAction.RequiresConfirmation,
                ConfirmationPrompt = customAction.ConfirmationPrompt,
                IsEnabled = customAction.IsEnabled,
            });
        }
    }

    /// <summary>
    /// Replaces a form definition's <see cref="FormDefinition.CustomActions"/>,
    /// upserting by <see cref="FormCustomActionRequest.Id"/> the same way
    /// <see cref="ReplaceFields"/> / <see cref="ReplaceActions"/> do; an existing
    /// row keeps its <see cref="FormCustomAction.Id"/> and its
    /// <see cref="FormCustomAction.Key"/>.
    /// </summary>
    private static void ReplaceCustomActions(FormDefinition entity, List<FormCustomActionRequest> requested)
    {
        var keepIds = requested.Where(r => r.Id is not null).Select(r => r.Id!.Value).ToHashSet();
        // Custom actions follow the same removal rule: any stored row whose Id the request leaves
        // out is removed.
        foreach (var removed in entity.CustomActions.Where(a => !keepIds.Contains(a.Id)).ToList())
        {
            entity.CustomActions.Remove(removed);
        }

        foreach (var customAction in requested)
        {
            if (customAction.Id is { } existingId)
            {
                var existing = entity.CustomActions.FirstOrDefault(a => a.Id == existingId);
                if (existing is not null)
                {
                    // Key is not assigned here, so a changed key in the request has no effect on
                    // an existing row.
                    existing.Label = customAction.Label;
                    existing.Icon = customAction.Icon;
                    existing.Order = customAction.Order;
                    existing.IsDefault = customAction.IsDefault;
                    // AllowedFromStatuses is replaced with a fresh copy instead of merged. A null
                    // value in the request clears the stored statuses.
                    existing.AllowedFromStatuses = customAction.AllowedFromStatuses?.ToList() ?? [];
                    existing.HandlerKey = customAction.HandlerKey;
                    existing.ConfigJson = customAction.ConfigJson;
                    existing.ButtonStyle = customAction.ButtonStyle;
                    existing.RequiresConfirmation = customAction.RequiresConfirmation;
                    existing.ConfirmationPrompt = customAction.ConfirmationPrompt;
                    existing.IsEnabled = customAction.IsEnabled;
                }
            }
            else
            {
                // New custom actions get the form's current TenantId, like new fields and actions.
                entity.CustomActions.Add(new FormCustomAction
                {
                    TenantId = entity.TenantId,
                    Key = customAction.Key,
                    Label = customAction.Label,
                    Icon = customAction.Icon,
                    Order = customAction.Order,
                    IsDefault = customAction.IsDefault,
                    AllowedFromStatuses = customAction.AllowedFromStatuses?.ToList() ?? [],
                    HandlerKey = customAction.HandlerKey,
                    ConfigJson = customAction.ConfigJson,
                    ButtonStyle = customAction.ButtonStyle,
                    RequiresConfirmation = customAction.RequiresConfirmation,
                    ConfirmationPrompt = customAction.ConfirmationPrompt,
                    IsEnabled = customAction.IsEnabled,
                });
            }
        }
    }
}
