/*
 * Exposes HTTP endpoints that list and read form submissions and their action execution rows,
 * create draft submissions, edit their field values, and move them through submit, approve, reject
 * and custom actions. Create and UpdateFields write through the database context directly and
 * share ApplyValues. ApplyValues matches incoming keys against the definition's field keys, then
 * either updates a stored field row or adds one. Lifecycle transitions go to the lifecycle
 * service. The controller first resolves the acting user id from claims, then maps the service's
 * outcome to an HTTP status. Every timestamp written here comes from the injected TimeProvider.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Services;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MelnoLia.DynamicForms.Controllers;

/// <summary>
/// CRUD + state-machine actions for form <b>submissions</b>. Mounted at
/// <c>api/dynamicforms/submissions</c>. Requires an authenticated user.
/// </summary>
[ApiController]
[Authorize]
[Route("api/dynamicforms/submissions")]
public sealed class FormSubmissionsController : ControllerBase
{
    private readonly DynamicFormsDbContext _db;
    private readonly IDynamicFormsTenantContext _tenant;
    private readonly IFormSubmissionLifecycleService _lifecycle;
    private readonly TimeProvider _time;

    public FormSubmissionsController(
        DynamicFormsDbContext db,
        IDynamicFormsTenantContext tenant,
        IFormSubmissionLifecycleService lifecycle,
        TimeProvider time)
    {
        _db = db;
        _tenant = tenant;
        _lifecycle = lifecycle;
        _time = time;
    }

    /// <summary>Lists submissions, optionally filtered by definition and status.</summary>
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<FormSubmissionDto>>> List(
        [FromQuery] Guid? formDefinitionId,
        [FromQuery] FormSubmissionStatus? status,
        CancellationToken cancellationToken = default)
    {
        // Fields are included so each DTO carries its stamped values. Each filter is added only
        // when its query parameter is present, so omitting both returns every submission the
        // context exposes.
        IQueryable<FormSubmission> q = _db.FormSubmissions.Include(s => s.Fields);
        if (formDefinitionId.HasValue)
        {
            q = q.Where(s => s.FormDefinitionId == formDefinitionId);
        }
        if (status.HasValue)
        {
            q = q.Where(s => s.Status == status);
        }

        // Results come newest-updated first. AsSplitQuery loads the fields in a separate SQL query
        // instead of one joined result that repeats each submission row per field. AsNoTracking
        // fits because nothing here is saved.
        List<FormSubmission> list = await q
            .OrderByDescending(s => s.UpdatedAt)
            .AsSplitQuery()
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Mapping runs after materialization. An empty result still gives 200 with an empty array.
        return Ok(list.Select(FormDtoMappers.ToDto).ToList());
    }

    /// <summary>Gets a single submission with its stamped field values.</summary>
    [HttpGet("{id:guid}")]
    public async Task<ActionResult<FormSubmissionDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        FormSubmission? entity = await LoadAsync(id, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return NotFound();
        }
        return Ok(FormDtoMappers.ToDto(entity));
    }

    /// <summary>
    /// Lists the action execution rows of a submission, oldest first. <c>404</c> when the
    /// submission is missing or not visible to the current tenant.
    /// </summary>
    [HttpGet("{id:guid}/executions")]
    public async Task<ActionResult<IReadOnlyList<FormActionExecutionDto>>> ListExecutions(
        Guid id,
        CancellationToken cancellationToken)
    {
        // The existence check comes first so a missing submission yields 404 instead of an empty
        // list, which would look the same as a submission with no executions.
        bool visible = await _db.FormSubmissions
            .AnyAsync(s => s.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (!visible)
        {
            return NotFound();
        }

        // Rows that start at the same instant are ordered by AttemptNumber, so retries of one
        // action appear in attempt order.
        List<FormActionExecution> rows = await _db.FormActionExecutions
            .Where(e => e.SubmissionId == id)
            .OrderBy(e => e.StartedAt)
            .ThenBy(e => e.AttemptNumber)
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return Ok(rows.Select(FormDtoMappers.ToDto).ToList());
    }

    /// <summary>
    /// Creates a new submission (status <c>Draft</c>). Field values keyed by
    /// <c>FormFieldDefinition.Key</c>; unknown keys are ignored.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<FormSubmissionDto>> Create(
        [FromBody] CreateFormSubmissionRequest request,
        CancellationToken cancellationToken)
    {
        // A JSON body that omits the id binds it as Guid.Empty, so an empty Guid is treated the
        // same as a missing one.
        if (request is null || request.FormDefinitionId == Guid.Empty)
        {
            return BadRequest("FormDefinitionId is required.");
        }

        // The definition's fields are loaded because ApplyValues needs their keys and ids to stamp
        // values.
        FormDefinition? definition = await _db.FormDefinitions
            .Include(d => d.Fields)
            .FirstOrDefaultAsync(d => d.Id == request.FormDefinitionId, cancellationToken)
            .ConfigureAwait(false);
        if (definition is null)
        {
            return NotFound("Form definition not found or not visible to the current tenant.");
        }
        // Only active definitions accept new submissions. UpdateFields does not repeat this check
        // for existing ones.
        if (!definition.IsActive)
        {
            return BadRequest("Form definition is not active.");
        }

        // A null id is turned into an empty string so that one IsNullOrEmpty check covers both a
        // missing claim and an empty claim value.
        string userId = ResolveUserId() ?? string.Empty;
        if (string.IsNullOrEmpty(userId))
        {
            return Unauthorized("Authenticated principal has no user-id claim.");
        }

        DateTimeOffset now = _time.GetUtcNow();
        // A platform-global definition takes the caller's tenant, and a tenant-owned definition
        // takes its own tenant. For example, a global form submitted under tenant T is stored
        // under T. If no tenant results, only a super admin may continue, and the submission is
        // then stored with a null tenant.
        Guid? tenantId = definition.IsPlatformGlobal
            ? _tenant.CurrentTenantId
            : definition.TenantId;
        if (!tenantId.HasValue && !_tenant.IsSuperAdmin)
        {
            return BadRequest("A tenant context is required to submit a platform-global form.");
        }

        // A new submission always starts as Draft, with CreatedAt and UpdatedAt set to the same
        // instant.
        FormSubmission submission = new()
        {
            TenantId = tenantId,
            FormDefinitionId = definition.Id,
            FormKey = definition.Key,
            SubmittedByUserId = userId,
            Status = FormSubmissionStatus.Draft,
            CreatedAt = now,
            UpdatedAt = now,
            MetadataJson = request.MetadataJson,
        };

        // Field rows are added through the submission's Fields collection before Add, so they are
        // saved together with it in the one SaveChanges call.
        ApplyValues(submission, definition, request.Values);

        _db.FormSubmissions.Add(submission);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Returns 201 with a Location header built from the GetById route and the saved id.
        return CreatedAtAction(nameof(GetById), new { id = submission.Id }, FormDtoMappers.ToDto(submission));
    }

    /// <summary>
    /// Replaces the stamped field set on a <c>Draft</c> or <c>Rejected</c>
    /// submission. Submissions in any other state return <c>400</c>.
    /// </summary>
    [HttpPut("{id:guid}/fields")]
    public async Task<ActionResult<FormSubmissionDto>> UpdateFields(
        Guid id,
        [FromBody] UpdateFormSubmissionFieldsRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return BadRequest("Request body is required.");
        }

        // This query is tracked, unlike the listing queries, so the value changes and the new
        // UpdatedAt are written by SaveChanges. The definition and its fields are loaded to check
        // incoming keys.
        FormSubmission? submission = await _db.FormSubmissions
            .Include(s => s.Fields)
            .Include(s => s.FormDefinition!)
            .ThenInclude(d => d.Fields)
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            .ConfigureAwait(false);

        if (submission is null)
        {
            return NotFound();
        }
        // Only Draft and Rejected submissions can be edited; every other status returns 400 before
        // anything is changed.
        if (submission.Status is not (FormSubmissionStatus.Draft or FormSubmissionStatus.Rejected))
        {
            return BadRequest($"Submission in status {submission.Status} cannot have its fields edited.");
        }
        // Without the parent definition the incoming keys cannot be matched, so the request ends
        // with a 500 problem response.
        if (submission.FormDefinition is null)
        {
            return Problem("Submission has no parent definition; cannot validate fields.");
        }

        // Keys absent from the request keep their stored values, and stored rows whose keys are
        // sent are overwritten in place.
        ApplyValues(submission, submission.FormDefinition, request.Values);
        submission.UpdatedAt = _time.GetUtcNow();

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Ok(FormDtoMappers.ToDto(submission));
    }

    /// <summary>Submits a submission through the lifecycle service.</summary>
    [HttpPost("{id:guid}/submit")]
    public Task<ActionResult<FormSubmissionDto>> Submit(
        Guid id,
        [FromBody] FormSubmissionDecisionRequest request,
        CancellationToken cancellationToken)
        => RunLifecycleAsync(_lifecycle.SubmitAsync, id, request, cancellationToken);

    /// <summary>Approves a submission through the lifecycle service.</summary>
    [HttpPost("{id:guid}/approve")]
    public Task<ActionResult<FormSubmissionDto>> Approve(
        Guid id,
        [FromBody] FormSubmissionDecisionRequest request,
        CancellationToken cancellationToken)
        => RunLifecycleAsync(_lifecycle.ApproveAsync, id, request, cancellationToken);

    /// <summary>Rejects a submission through the lifecycle service.</summary>
    [HttpPost("{id:guid}/reject")]
    public Task<ActionResult<FormSubmissionDto>> Reject(
        Guid id,
        [FromBody] FormSubmissionDecisionRequest request,
        CancellationToken cancellationToken)
        => RunLifecycleAsync(_lifecycle.RejectAsync, id, request, cancellationToken);

    /// <summary>
    /// Invokes an integrator-defined custom action by its definition's
    /// <c>FormStepAction.ActionKey</c>.
    /// </summary>
    [HttpPost("{id:guid}/custom-actions/{key}")]
    public async Task<ActionResult<FormSubmissionDto>> InvokeCustomAction(
        Guid id,
        string key,
        [FromBody] FormSubmissionDecisionRequest? request,
        CancellationToken cancellationToken)
    {
        // The key comes from the route segment. A blank value is rejected before any user or
        // service call.
        if (string.IsNullOrWhiteSpace(key))
        {
            return BadRequest("Custom-action key is required.");
        }

        // Unlike Create, a missing user id here yields a bare 401 with no message.
        string? actorId = ResolveUserId();
        if (string.IsNullOrEmpty(actorId))
        {
            return Unauthorized();
        }

        // The body is optional for custom actions; without one the note passed on is null.
        FormSubmissionLifecycleResult result = await _lifecycle
            .InvokeCustomActionAsync(id, key, actorId, request?.Note, cancellationToken)
            .ConfigureAwait(false);

        // InvalidTransition and Disabled both map to 409 here, whereas RunLifecycleAsync maps
        // InvalidTransition to 400. Any other outcome becomes a 500 problem.
        return result.Outcome switch
        {
            FormSubmissionLifecycleOutcome.NotFound => NotFound(result.Message),
            FormSubmissionLifecycleOutcome.InvalidTransition => Conflict(result.Message),
            FormSubmissionLifecycleOutcome.Disabled => Conflict(result.Message),
            FormSubmissionLifecycleOutcome.Success => Ok(result.Submission),
            _ => Problem("Unexpected custom-action outcome."),
        };
    }

    /// <summary>
    /// Shared body of Submit, Approve and Reject. op is the lifecycle method, called with the
    /// submission id, the actor id, the optional note and the token.
    /// </summary>
    private async Task<ActionResult<FormSubmissionDto>> RunLifecycleAsync(
        Func<Guid, string, string?, CancellationToken, Task<FormSubmissionLifecycleResult>> op,
        Guid id,
        FormSubmissionDecisionRequest request,
        CancellationToken cancellationToken)
    {
        string? userId = ResolveUserId();
        if (string.IsNullOrEmpty(userId))
        {
            return Unauthorized();
        }

        // request?.Note passes a null note when the body is absent.
        FormSubmissionLifecycleResult result = await op(id, userId, request?.Note, cancellationToken)
            .ConfigureAwait(false);

        // There is no Disabled arm here, so that outcome from these three operations becomes a 500
        // problem.
        return result.Outcome switch
        {
            FormSubmissionLifecycleOutcome.NotFound => NotFound(result.Message),
            FormSubmissionLifecycleOutcome.InvalidTransition => BadRequest(result.Message),
            FormSubmissionLifecycleOutcome.Success => Ok(result.Submission),
            _ => Problem("Unexpected lifecycle outcome."),
        };
    }

    /// <summary>
    /// Tracked load with split field loading, used by GetById.
    /// </summary>
    private async Task<FormSubmission?> LoadAsync(Guid id, CancellationToken cancellationToken)
    {
        return await _db.FormSubmissions
            .Include(s => s.Fields)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The "sub" claim is preferred and NameIdentifier is the fallback. The result is null when the
    /// principal has neither claim.
    /// </summary>
    private string? ResolveUserId()
    {
        return User?.FindFirst("sub")?.Value
            ?? User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    }

    private static void ApplyValues(
        FormSubmission submission,
        FormDefinition definition,
        Dictionary<string, string>? values)
    {
        // Stored fields are indexed by key with ordinal, case-sensitive comparison. ToDictionary
        // throws if two rows share a key.
        Dictionary<string, FormSubmissionField> existing = submission.Fields
            .ToDictionary(f => f.Key, StringComparer.Ordinal);
        // Definition fields are indexed the same way, so "Name" and "name" are different keys.
        Dictionary<string, FormFieldDefinition> definitionFields = definition.Fields
            .ToDictionary(f => f.Key, StringComparer.Ordinal);

        foreach ((string key, string? value) in values!)
        {
            // Keys the definition does not declare are skipped silently. For example, values
            // {"name":"A","zzz":"B"} against a definition with only "name" stamp one field.
            if (!definitionFields.TryGetValue(key, out FormFieldDefinition? field))
            {
                continue;
            }

            // An existing row is updated rather than duplicated, so each key keeps at most one
            // stamped row.
            if (existing.TryGetValue(key, out FormSubmissionField? stamped))
            {
                stamped.Value = value;
            }
            else
            {
                // A new row copies the submission's tenant and id and links the matching field
                // definition through its id.
                submission.Fields.Add(new FormSubmissionField
                {
                    TenantId = submission.TenantId,
                    SubmissionId = submission.Id,
                    FieldDefinitionId = field.Id,
                    Key = key,
                    Value = value,
                });
            }
        }
    }
}
