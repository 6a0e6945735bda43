/*
 * Opens a DralaTec ticket for a submitted form, using the submission's own metadata to remember
 * whether a ticket was already made. ExecuteAsync checks the action config, then looks for a
 * stored ticket id. Only then does it POST a body built from the submission and the interpolated
 * templates through the named client. After a success status it reads the returned id and writes
 * it back into the submission's MetadataJson through the DbContext, so the read must come before
 * the POST and the write only after a success. Each outcome is returned as a FormActionResult, and
 * successes carry an output JSON with the id, priority and category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Handlers.Configuration;
using MelnoLia.DynamicForms.Services;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// Action handler registered as <c>"create-dralatec-ticket"</c>. POSTs a JSON body to
/// DralaTec's tickets endpoint (default <c>api/tickets</c>) using the named <c>HttpClient</c>
/// <c>"DynamicForms.DralaTec"</c>, whose BaseAddress is configured by host code.
///
/// IDEMPOTENCY: the handler reads the ticket id stored after a successful first attempt from the
/// submission's <c>MetadataJson</c>. If non-empty, the handler returns Success without re-POSTing.
/// If empty, it POSTs once and persists the returned ticket id.
/// </summary>
[FormActionHandler("create-dralatec-ticket")]
public sealed class CreateDralaTecTicketHandler : IFormActionHandler
{
    /// <summary>
    /// The created ticket id is stored under this key in MetadataJson, and its presence is what
    /// makes later runs skip the POST.
    /// </summary>
    public const string MetadataKey = "dynamic_forms.dralatec_ticket_id";
    /// <summary>
    /// Written on every persist, holding the submission's own id as a string.
    /// </summary>
    public const string SubmissionMetadataKey = "dynamic_forms.submission_id";
    private const string DefaultPath = "api/tickets";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DynamicFormsDbContext _db;
    private readonly ILogger<CreateDralaTecTicketHandler> _logger;

    public CreateDralaTecTicketHandler(
        IHttpClientFactory httpClientFactory,
        DynamicFormsDbContext db,
        ILogger<CreateDralaTecTicketHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _db = db;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(FormActionExecutionContext context, CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<CreateDralaTecTicketConfig>(context.Action.ConfigJson);
        // Both templates must be non-blank, and a null config fails with missing-config before any
        // network or database work.
        if (config is null || string.IsNullOrWhiteSpace(config.SubjectTemplate) || string.IsNullOrWhiteSpace(config.BodyTemplate))
        {
            return FormActionResult.Failed(
                "CreateDralaTecTicketConfig requires SubjectTemplate + BodyTemplate.",
                errorCode: "missing-config");
        }

        // Idempotency check — see class doc.
        var existingId = ReadMetadataString(context.Submission.MetadataJson, MetadataKey);
        // The check uses the submission object carried on the context rather than re-querying the
        // database, so an id stored by another run only counts once it appears there.
        if (!string.IsNullOrEmpty(existingId))
        {
            return FormActionResult.Success(
                BuildSuccessOutput(existingId, config),
                note: "ticket already created on a prior attempt; idempotent no-op");
        }

        var client = _httpClientFactory.CreateClient("DynamicForms.DralaTec");
        // A relative path cannot be sent without a BaseAddress, so this case fails with its own
        // error code instead of letting PostAsJsonAsync throw.
        if (client.BaseAddress is null)
        {
            return FormActionResult.Failed(
                "HttpClient 'DynamicForms.DralaTec' has no BaseAddress configured.",
                errorCode: "handler-not-configured");
        }
        // EndpointPath is resolved relative to BaseAddress, and a blank value falls back to
        // api/tickets.
        var path = string.IsNullOrWhiteSpace(config.EndpointPath) ? DefaultPath : config.EndpointPath;

        // Build the outbound body.
        var body = new
        {
            externalReference = context.Submission.Id.ToString(),
            tenantId = context.TenantId,
            subject = HandlerSupport.Interpolate(config.SubjectTemplate, context.Submission.Values),
            message = HandlerSupport.Interpolate(config.BodyTemplate, context.Submission.Values),
            priority = config.Priority,
            category = config.Category,
            assignToUserId = config.AssignToUserId,
            // The submitting user is passed through as the requester.
            requesterUserId = context.Submission.SubmittedByUserId,
        };

        string? dralaTecTicketId = null;
        try
        {
            using var response = await client
                .PostAsJsonAsync(path, body, cancellationToken)
                .ConfigureAwait(false);

            // A 409 returns Success without persisting anything, so the output carries a null
            // ticket id and any later attempt POSTs again, relying on DralaTec to answer 409 once
            // more.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // DralaTec signalled the ticket already exists.
                return FormActionResult.Success(
                    BuildSuccessOutput(existingId: null, config),
                    note: "ticket already existed upstream (HTTP 409); idempotent no-op");
            }

            // Any other non-2xx status yields a failure whose message has the status number and
            // the response body cut to 500 characters. Nothing is persisted, so a retry POSTs
            // again.
            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return FormActionResult.Failed(
                    $"DralaTec ticket POST failed with HTTP {(int)response.StatusCode}: {Truncate(detail, 500)}",
                    errorCode: "upstream-failure");
            }

            // Binding uses only a Guid-typed Id, so a missing or null id in the response leaves
            // dralaTecTicketId null and the note reports that no id was returned.
            var created = await response.Content.ReadFromJsonAsync<TicketCreatedResponse>(cancellationToken).ConfigureAwait(false);

            dralaTecTicketId = created?.Id?.ToString();
            // Persisting runs inside the try, so a database exception here reaches the catch and
            // is reported as a failure even though the POST returned a success status.
            await PersistMetadataAsync(context.Submission.Id, dralaTecTicketId, cancellationToken).ConfigureAwait(false);

            return FormActionResult.Success(
                BuildSuccessOutput(dralaTecTicketId, config),
                note: dralaTecTicketId is not null
                    ? $"ticket {dralaTecTicketId} created"
                    : "ticket created (id not returned)");
        }
        catch (Exception ex)
        {
            // Exceptions from the POST, the body read, JSON binding or the persist all end here,
            // and the error code is the exception type name, for example HttpRequestException.
            _logger.LogError(ex,
                "DynamicForms CreateDralaTecTicket: POST to {Path} failed for submission {SubmissionId}.",
                path, context.Submission.Id);
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }

    /// <summary>
    /// Re-loads the submission by id and merges into its existing metadata object, which keeps keys
    /// it does not set. It then stamps UpdatedAt in UTC and saves. A submission that is not found
    /// is skipped without error. A null or empty ticket id still writes the submission-id key.
    /// </summary>
    private async Task PersistMetadataAsync(Guid submissionId, string? ticketId, CancellationToken cancellationToken)
    {
        var submission = await _db.FormSubmissions
            .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
            .ConfigureAwait(false);
        if (submission is null) return;

        var meta = HandlerSupport.ParseMetadataObject(submission.MetadataJson);
        if (!string.IsNullOrEmpty(ticketId))
        {
            meta[MetadataKey] = ticketId;
        }
        meta[SubmissionMetadataKey] = submissionId.ToString();
        submission.MetadataJson = meta.ToJsonString();
        submission.UpdatedAt = DateTimeOffset.UtcNow;

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the key is absent or when the JSON is blank, unparsable or not an object.
    /// </summary>
    private static string? ReadMetadataString(string? metadataJson, string key)
    {
        var meta = ParseMetadata(metadataJson);
        return meta.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// Flattens only the top level of the object. String values keep their text and JSON nulls are
    /// dropped. Numbers, booleans, arrays and objects keep their raw JSON, so {"a":1} gives a
    /// mapped to "1". Ordinal comparison makes key lookup case-sensitive.
    /// </summary>
    private static Dictionary<string, string> ParseMetadata(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new Dictionary<string, string>(StringComparer.Ordinal);
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                    dict[prop.Name] = prop.Value.GetString() ?? string.Empty;
                else if (prop.Value.ValueKind != JsonValueKind.Null)
                    dict[prop.Name] = prop.Value.GetRawText();
            }
            return dict;
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Every success path returns this shape, and the id is null both for the 409 case and when the
    /// created response had no id.
    /// </summary>
    private static string BuildSuccessOutput(string? existingId, CreateDralaTecTicketConfig config) =>
        JsonSerializer.Serialize(new
        {
            dralatec_ticket_id = existingId,
            priority = config.Priority,
            category = config.Category,
        });

    /// <summary>
    /// Null, empty or short strings pass through. Longer ones keep the first max characters plus an
    /// ellipsis, so 600 characters with max 500 become 501.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// The created response binds only an Id, and other fields in the body are ignored.
    /// </summary>
    private sealed class TicketCreatedResponse
    {
        public Guid? Id { get; set; }
    }
}
