using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Data.Entities;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms.Runtime;

/// <summary>
/// Hosted background reconciler for stale <see cref="FormActionExecutionStatus.Failed"/>
/// rows. It walks pending failures across tenants, applies the configured max-attempt cap,
/// and calls back into <see cref="IFormActionRunner.RetryActionAsync"/> on the way.
/// </summary>
/// <remarks>
/// Each sweep runs in its own scope with a super-admin override on the tenant accessor,
/// so the query sees the Failed rows of all tenants.
/// </remarks>
public sealed class FormActionReconciler : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<FormActionRuntimeOptions> _options;
    private readonly ILogger<FormActionReconciler> _logger;

    /// <summary>
    /// Creates the reconciler. Hosted by the standard .NET <see cref="BackgroundService"/>
    /// lifecycle; cancels promptly on host shutdown.
    /// </summary>
    public FormActionReconciler(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<FormActionRuntimeOptions> options,
        ILogger<FormActionReconciler> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read only once at startup. Enabling the reconciler later has no effect until the host
        // restarts.
        if (!_options.CurrentValue.ReconcilerEnabled)
        {
            _logger.LogInformation(
                "DynamicForms: FormActionReconciler disabled via configuration; background loop will not run.");
            return;
        }

        _logger.LogInformation(
            "DynamicForms: FormActionReconciler started (PollInterval={Interval}, MaxAttempts={MaxAttempts}, BatchSize={Batch}).",
            _options.CurrentValue.PollInterval,
            _options.CurrentValue.MaxAttempts,
            _options.CurrentValue.BatchSize);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Reads the options again on every tick, so changes to BatchSize, MaxAttempts or
                // PollInterval apply from the next sweep.
                await RunOnceAsync(_options.CurrentValue, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // host shutting down — exit cleanly.
                break;
            }
            catch (Exception ex)
            {
                // Catch + log so one bad batch never tears the host down. The next
                // tick will pick up another sweep.
                _logger.LogError(ex,
                    "DynamicForms: FormActionReconciler sweep failed; will retry next tick.");
            }

            try
            {
                // Waits even after a failed sweep, so a failing sweep repeats at most once per
                // PollInterval instead of in a tight loop.
                await Task.Delay(_options.CurrentValue.PollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One sweep of stale <see cref="FormActionExecutionStatus.Failed"/> rows. Returns the
    /// count of rows that were re-dispatched. Exposed for tests and operator triggers;
    /// production calls go through <see cref="ExecuteAsync"/>.
    /// </summary>
    internal async Task<int> RunOnceAsync(FormActionRuntimeOptions options, CancellationToken cancellationToken)
    {
        // A new scope per sweep keeps the super-admin override and the DbContext limited to this
        // one sweep.
        using var scope = _scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;
        var accessor = sp.GetRequiredService<TenantOverrideAccessor>();
        // Set before any query in this scope, so the Failed query below reads rows from all
        // tenants.
        accessor.OverrideSuperAdmin = true;

        var db = sp.GetRequiredService<DynamicFormsDbContext>();
        var runner = sp.GetRequiredService<IFormActionRunner>();

        // Pull the oldest Failed rows across all tenants, up to the batch size. Rows superseded by a
        // newer attempt or at MaxAttempts are left out here, so they cannot fill every batch.
        var batch = await db.FormActionExecutions
            .Where(e => e.Status == FormActionExecutionStatus.Failed && e.AttemptNumber < options.MaxAttempts)
            .Where(e => !db.FormActionExecutions.Any(x =>
                x.SubmissionId == e.SubmissionId && x.HandlerKey == e.HandlerKey && x.AttemptNumber > e.AttemptNumber))
            .OrderBy(e => e.StartedAt)
            .Take(options.BatchSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (batch.Count == 0)
        {
            return 0;
        }

        var retried = 0;
        foreach (var row in batch)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skip rows that are not the latest attempt for their (Submission, Handler)
            // pair — a newer attempt has already been dispatched.
            var newer = await db.FormActionExecutions
                .Where(x => x.SubmissionId == row.SubmissionId && x.HandlerKey == row.HandlerKey)
                .MaxAsync(x => (int?)x.AttemptNumber, cancellationToken)
                .ConfigureAwait(false);
            // Skips any row that is not the highest attempt for its (SubmissionId, HandlerKey)
            // pair. Only the latest attempt gets retried.
            if (row.AttemptNumber != (newer ?? 0))
            {
                continue;
            }

            // Honor MaxAttempts — beyond it the row stays Failed for human attention.
            if (row.AttemptNumber >= options.MaxAttempts)
            {
                continue;
            }

            try
            {
                // Errors are caught per row, so one failing retry does not stop the rest of the
                // batch. A cancellation thrown here is also only logged, and the check at the top
                // of the next iteration then ends the loop.
                await runner.RetryActionAsync(row.Id, cancellationToken).ConfigureAwait(false);
                retried++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "DynamicForms: reconciler retry failed for FormActionExecution {ExecutionId} (handler {HandlerKey}, attempt {Attempt}).",
                    row.Id, row.HandlerKey, row.AttemptNumber);
            }
        }

        if (retried > 0)
        {
            _logger.LogInformation(
                "DynamicForms: reconciler retried {Retried} of {Inspected} Failed rows.",
                retried, batch.Count);
        }

        // Counts only successful dispatches. Rows skipped as superseded or capped, and failed
        // retries, are not included.
        return retried;
    }
}
