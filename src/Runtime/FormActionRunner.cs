/*
 * Runs a submission's form actions. There are three entry points: the actions bound to a lifecycle
 * trigger, one earlier execution being retried, or a custom workflow action found by key. Each
 * entry point loads the submission with its fields and turns the action into a FormActionDto. It
 * then hands each attempt to RunAttemptAsync. RunAttemptAsync records an attempt in two saves on
 * the shared DbContext. It then resolves the handler through the registry and the service
 * provider, and writes an audit event. Summarise counts the resulting rows by status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms.Runtime;

public interface IFormActionRunner
{
    /// <summary>
    /// Run the actions of submission <paramref name="submissionId"/> bound to <paramref name="trigger"/>.
    /// <paramref name="actorUserId"/> is the user id that triggered the lifecycle transition.
    /// </summary>
    Task<FormActionRunSummary> ExecuteAsync(Guid submissionId, FormActionTrigger trigger, string? actorUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Retry one specific prior action execution row.
    /// </summary>
    Task<FormActionRunSummary> RetryActionAsync(Guid executionId, CancellationToken cancellationToken);

    /// <summary>
    /// Fires the custom workflow action identified by <paramref name="customActionKey"/>
    /// with an optional <paramref name="note"/>.
    /// </summary>
    Task<FormCustomActionRunResult> ExecuteCustomAsync(Guid submissionId, string customActionKey, string? actorUserId, string? note, CancellationToken cancellationToken);
}

public enum CustomActionDispatchOutcome
{
    Ran,
    NotFound,
    Disabled,
    InvalidTransition
}

/// <summary>
/// Default <see cref="IFormActionRunner"/>. Each attempt is stored as a
/// <see cref="FormActionExecution"/> row, Pending while the handler runs and then with the
/// handler's result, followed by the matching audit event. Handler failures, including an
/// unregistered key or a handler that throws, become Failed rows rather than exceptions.
/// </summary>
public sealed class FormActionRunner : IFormActionRunner
{
    private readonly DynamicFormsDbContext _db;
    private readonly FormActionHandlerRegistry _registry;
    private readonly IServiceProvider _services;
    private readonly IFormSubmissionAuditWriter _audit;
    private readonly TimeProvider _time;
    private readonly ILogger<FormActionRunner> _logger;

    public FormActionRunner(
        DynamicFormsDbContext db,
        FormActionHandlerRegistry registry,
        IServiceProvider services,
        IFormSubmissionAuditWriter audit,
        TimeProvider time,
        ILogger<FormActionRunner> logger)
    {
        _db = db;
        _registry = registry;
        _services = services;
        _audit = audit;
        _time = time;
        _logger = logger;
    }

    public async Task<FormActionRunSummary> ExecuteAsync(
        Guid submissionId, FormActionTrigger trigger, string? actorUserId, CancellationToken cancellationToken)
    {
        var submission = await LoadSubmissionAsync(submissionId, cancellationToken).ConfigureAwait(false);
        // Only actions of the submission's form definition with this trigger are run, one after
        // another in ascending Order.
        var actions = await _db.FormActions
            .Where(a => a.FormDefinitionId == submission.FormDefinitionId && a.Trigger == trigger)
            .OrderBy(a => a.Order)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var rows = new List<FormActionExecution>();
        var skipped = 0;
        foreach (var action in actions)
        {
            // Disabled actions get no execution row and only add to the skipped count. With three
            // actions and one disabled, the result is two rows and skipped = 1.
            if (!action.IsEnabled)
            {
                skipped++;
                continue;
            }

            // A failed action does not stop the ones after it.
            rows.Add(await RunAttemptAsync(
                submission, FormDtoMappers.ToDto(action), customAction: null, actorUserId, "trigger", cancellationToken)
                .ConfigureAwait(false));
        }

        return Summarise(rows, skipped);
    }

    public async Task<FormActionRunSummary> RetryActionAsync(Guid executionId, CancellationToken cancellationToken)
    {
        // An unknown execution id throws, unlike a handler failure, which becomes a Failed row.
        var previous = await _db.FormActionExecutions
            .FirstOrDefaultAsync(e => e.Id == executionId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Action execution {executionId} not found.");
        var submission = await LoadSubmissionAsync(previous.SubmissionId, cancellationToken).ConfigureAwait(false);

        FormCustomAction? customAction = null;
        FormActionDto action;
        // The earlier row's FormCustomActionId decides whether the retry reloads a custom action
        // or a regular FormAction. FirstAsync throws if the referenced action no longer exists.
        if (previous.FormCustomActionId is { } customActionId)
        {
            customAction = await _db.FormCustomActions
                .FirstAsync(c => c.Id == customActionId, cancellationToken)
                .ConfigureAwait(false);
            action = ToActionDto(customAction);
        }
        else
        {
            action = FormDtoMappers.ToDto(await _db.FormActions
                .FirstAsync(a => a.Id == previous.FormActionId, cancellationToken)
                .ConfigureAwait(false));
        }

        // A retry adds a new row with the next attempt number and leaves the earlier row
        // untouched. It runs with no actor.
        var row = await RunAttemptAsync(submission, action, customAction, actorUserId: null, "retry", cancellationToken)
            .ConfigureAwait(false);
        return Summarise(new[] { row }, skipped: 0);
    }

    public async Task<FormCustomActionRunResult> ExecuteCustomAsync(
        Guid submissionId, string customActionKey, string? actorUserId, string? note, CancellationToken cancellationToken)
    {
        var submission = await LoadSubmissionAsync(submissionId, cancellationToken).ConfigureAwait(false);
        var customAction = await _db.FormCustomActions
            .FirstOrDefaultAsync(
                c => c.FormDefinitionId == submission.FormDefinitionId && c.Key == customActionKey,
                cancellationToken)
            .ConfigureAwait(false);

        // The checks run in a fixed order: existence, then enabled, then status. The first one
        // that fails decides the outcome, and no audit event or execution row is written.
        if (customAction is null)
        {
            return FormCustomActionRunResult.NotFound($"Custom action '{customActionKey}' not found on this form.");
        }
        if (!customAction.IsEnabled)
        {
            return FormCustomActionRunResult.Disabled($"Custom action '{customActionKey}' is disabled.");
        }
        // An empty AllowedFromStatuses list allows the action from any status.
        if (customAction.AllowedFromStatuses.Count > 0 && !customAction.AllowedFromStatuses.Contains(submission.Status))
        {
            return FormCustomActionRunResult.InvalidTransition(
                $"Custom action '{customActionKey}' is not allowed from status {submission.Status}.");
        }

        // The "invoked" event is written before the handler runs, so it is recorded even if the
        // attempt then fails.
        await _audit.WriteCustomActionEventAsync(
            submission.Id, submission.TenantId, customActionKey, "invoked", actorUserId, note!, null, cancellationToken)
            .ConfigureAwait(false);

        var row = await RunAttemptAsync(
            submission, ToActionDto(customAction), customAction, actorUserId, "custom-action", cancellationToken)
            .ConfigureAwait(false);
        // Ran means the handler was dispatched. Whether it succeeded shows only in the summary's
        // counts.
        return FormCustomActionRunResult.Ran(Summarise(new[] { row }, skipped: 0));
    }

    /// <summary>
    /// Fields are included because RunAttemptAsync maps the whole submission, fields and all, into
    /// the handler context.
    /// </summary>
    private async Task<FormSubmission> LoadSubmissionAsync(Guid submissionId, CancellationToken cancellationToken) =>
        await _db.FormSubmissions
            .Include(s => s.Fields)
            .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
            .ConfigureAwait(false)
        ?? throw new InvalidOperationException($"Submission {submissionId} not found.");

    private async Task<FormActionExecution> RunAttemptAsync(
        FormSubmission submission,
        FormActionDto action,
        FormCustomAction? customAction,
        string? actorUserId,
        string source,
        CancellationToken cancellationToken)
    {
        // The reconciler takes the highest attempt per submission and handler key as the latest.
        var lastAttempt = await _db.FormActionExecutions
            .Where(e => e.SubmissionId == submission.Id && e.HandlerKey == action.HandlerKey)
            .MaxAsync(e => (int?)e.AttemptNumber, cancellationToken)
            .ConfigureAwait(false);

        // Exactly one of FormActionId and FormCustomActionId is set. A regular action stores an
        // empty CustomActionKey rather than null.
        var row = new FormActionExecution
        {
            TenantId = submission.TenantId,
            SubmissionId = submission.Id,
            FormActionId = customAction is null ? action.Id : null,
            FormCustomActionId = customAction?.Id,
            CustomActionKey = customAction?.Key ?? string.Empty,
            HandlerKey = action.HandlerKey,
            Trigger = action.Trigger,
            AttemptNumber = (lastAttempt ?? 0) + 1,
            Status = FormActionExecutionStatus.Pending,
            StartedAt = _time.GetUtcNow(),
            Source = source,
        };
        _db.FormActionExecutions.Add(row);
        // Saving here stores the Pending row before the handler runs. The second save later
        // updates the same tracked row.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        FormActionResult result;
        // An unregistered key produces a Failed result with error code "handler-not-registered"
        // instead of an exception.
        if (!_registry.TryGetHandlerType(action.HandlerKey, out var handlerType))
        {
            result = FormActionResult.Failed(
                $"No handler is registered for key '{action.HandlerKey}'.", errorCode: "handler-not-registered");
        }
        else
        {
            try
            {
                // Handlers are resolved from the service provider by their registered type.
                // GetRequiredService throws if the type is not in the container, and the catch
                // below turns that into a Failed result.
                var handler = (IFormActionHandler)_services.GetRequiredService(handlerType);
                result = await handler.ExecuteAsync(
                    new FormActionExecutionContext
                    {
                        Action = action,
                        Submission = FormDtoMappers.ToDto(submission),
                        TenantId = submission.TenantId,
                        AttemptNumber = row.AttemptNumber,
                        ActorUserId = actorUserId,
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "DynamicForms: handler {HandlerKey} threw on submission {SubmissionId} attempt {Attempt}.",
                    action.HandlerKey, submission.Id, row.AttemptNumber);
                // The exception's type name becomes the error code, for example
                // "InvalidOperationException", and its message becomes the error message.
                result = FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
            }
        }

        // The result always lands on the row, even after an exception, so the row never stays
        // Pending once this point is reached.
        row.Status = result.Status;
        row.OutputJson = result.OutputJson;
        row.ErrorMessage = result.ErrorMessage;
        row.ErrorCode = result.ErrorCode;
        row.CompletedAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The audit message prefers the handler's note, then its error message, and is otherwise
        // empty.
        var message = result.Note ?? result.ErrorMessage ?? string.Empty;
        // Regular actions and custom actions each use their own audit method, so custom attempts
        // are tagged with the custom action key.
        if (customAction is null)
        {
            await _audit.WriteActionAttemptAsync(
                submission.Id, submission.TenantId, row.HandlerKey, row.Status, row.AttemptNumber, actorUserId, message, null, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await _audit.WriteCustomActionAttemptAsync(
                submission.Id, submission.TenantId, customAction.Key, row.Status, row.AttemptNumber, actorUserId, message, null, cancellationToken)
                .ConfigureAwait(false);
        }

        return row;
    }

    /// <summary>
    /// Wraps a custom action as a FormActionDto with Trigger CustomActionInvoked, so it goes
    /// through the same attempt path as a regular action.
    /// </summary>
    private static FormActionDto ToActionDto(FormCustomAction customAction) =>
        new()
        {
            Id = customAction.Id,
            HandlerKey = customAction.HandlerKey,
            Trigger = FormActionTrigger.CustomActionInvoked,
            Order = customAction.Order,
            ConfigJson = customAction.ConfigJson,
            IsEnabled = customAction.IsEnabled,
        };

    /// <summary>
    /// Only Succeeded, Failed and Compensated rows are counted, so a row with any other status adds
    /// to none of the three counts. The id list keeps the order in which the rows ran.
    /// </summary>
    private static FormActionRunSummary Summarise(IReadOnlyCollection<FormActionExecution> rows, int skipped) =>
        new(
            rows.Count(r => r.Status == FormActionExecutionStatus.Succeeded),
            rows.Count(r => r.Status == FormActionExecutionStatus.Failed),
            skipped,
            rows.Count(r => r.Status == FormActionExecutionStatus.Compensated),
            rows.Select(r => r.Id).ToList());
}
