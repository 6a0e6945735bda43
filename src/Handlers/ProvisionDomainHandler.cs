/*
 * Turns an approved submission into a POST that creates a domain on the auth server, then records
 * the result back on the submission. ExecuteAsync reads the action's JSON config and fills the
 * hostname and display name templates from submission values. It stops early with a result, and no
 * HTTP call, when the config is bad, a domain id is already recorded, or the HTTP client has no
 * base address. On a 2xx reply WriteMetadataAsync stores the id and hostname in the submission's
 * metadata JSON through the shared database context. Those metadata keys are what the precheck
 * reads on the next attempt.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data;
using MelnoLia.DynamicForms.Handlers.Configuration;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// MelnoLia-owned handler: provisions a domain on the auth server
/// when a domain request is approved.
/// </summary>
[FormActionHandler("provision-domain")]
public sealed class ProvisionDomainHandler : IFormActionHandler
{
    /// <summary>
    /// Read by the precheck and written only when the auth server returned a non-empty id; any
    /// non-empty stored value makes later runs skip the POST.
    /// </summary>
    public const string DomainIdMetadataKey = "dynamic_forms.domain_id";
    /// <summary>
    /// Written on every successful create, even when no id came back; the precheck never reads this
    /// key.
    /// </summary>
    public const string HostnameMetadataKey = "dynamic_forms.domain_hostname";
    /// <summary>
    /// Relative path with no leading slash, resolved against the named client's BaseAddress; used
    /// when the config leaves EndpointPath blank or whitespace.
    /// </summary>
    private const string DefaultPath = "api/admin/passport/domains";

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Shared with WriteMetadataAsync, which loads, changes and saves the submission through this
    /// context.
    /// </summary>
    private readonly DynamicFormsDbContext _db;
    private readonly ILogger<ProvisionDomainHandler> _logger;

    public ProvisionDomainHandler(
        IHttpClientFactory httpClientFactory,
        DynamicFormsDbContext db,
        ILogger<ProvisionDomainHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _db = db;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Config is checked first, so a missing or malformed action config fails with
        // missing-config before metadata, HTTP or the database are touched.
        var config = HandlerSupport.DeserialiseConfig<ProvisionDomainConfig>(context.Action.ConfigJson);
        if (config is null
            || string.IsNullOrWhiteSpace(config.HostnameTemplate)
            || string.IsNullOrWhiteSpace(config.DisplayNameTemplate))
        {
            return FormActionResult.Failed(
                "ProvisionDomainConfig requires HostnameTemplate + DisplayNameTemplate.",
                errorCode: "missing-config");
        }

        var values = context.Submission.Values;
        // Hostname is trimmed and lowercased, so a template yielding " Shop.Example.COM " becomes
        // "shop.example.com"; the display name is kept exactly as interpolated.
        var hostname = HandlerSupport.Interpolate(config.HostnameTemplate, values).Trim().ToLowerInvariant();
        var displayName = HandlerSupport.Interpolate(config.DisplayNameTemplate, values);
        // A whitespace-only hostname is already empty after Trim, while a display name of only
        // spaces still passes this IsNullOrEmpty test.
        if (string.IsNullOrEmpty(hostname) || string.IsNullOrEmpty(displayName))
        {
            return FormActionResult.Failed(
                "Hostname / DisplayName template evaluated empty after field interpolation.",
                errorCode: "invalid-config");
        }

        // Idempotency precheck: if this submission carries a domain_id
        // metadata key from a successful prior attempt (handler processed
        // the row but the FormActionResult recording crashed afterwards),
        // short-circuit to success. The caller can re-run safely.
        var existingId = ReadFromMetadata(context.Submission.MetadataJson, DomainIdMetadataKey);
        if (!string.IsNullOrEmpty(existingId))
        {
            return FormActionResult.Success(
                BuildOutput(existingId, hostname),
                "domain already provisioned on a prior attempt; idempotent no-op");
        }

        // Named client whose BaseAddress must come from host setup; the relative path below cannot
        // be sent without it.
        var http = _httpClientFactory.CreateClient("DynamicForms.AuthServer");
        if (http.BaseAddress is null)
        {
            return FormActionResult.Failed(
                "HttpClient 'DynamicForms.AuthServer' has no BaseAddress configured.",
                errorCode: "handler-not-configured");
        }

        // The null-forgiving operator holds because the whitespace check has just ruled out null.
        var path = string.IsNullOrWhiteSpace(config.EndpointPath) ? DefaultPath : config.EndpointPath!;
        // Member names become the JSON keys as written; AppKind, IsActive and Notes go straight
        // from config without interpolation.
        var body = new
        {
            hostname,
            display_name = displayName,
            app_kind = config.AppKind,
            is_active = config.IsActive,
            notes = config.Notes,
        };

        try
        {
            // Exceptions from the send, including cancellation and network errors, fall to the
            // catch below and become a failed result coded with the exception type name.
            using var response = await http.PostAsJsonAsync(path, body, cancellationToken).ConfigureAwait(false);

            // 409 Conflict is the idempotent equivalent: an admin already
            // provisioned this hostname manually (or a previous run wrote
            // the row but failed to record). Treat as success.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // No metadata is written on this path and the output carries domain_id null, so a
                // later run POSTs again and relies on another 409.
                return FormActionResult.Success(
                    BuildOutput(existingId: null, hostname: hostname),
                    "domain already exists upstream (HTTP 409); idempotent no-op");
            }

            // Any non-2xx status other than 409 lands here; the reply body is read for the message
            // and cut to 500 characters.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return FormActionResult.Failed(
                    $"ProvisionDomain POST failed with HTTP {(int)response.StatusCode}: {Truncate(errorBody, 500)}",
                    errorCode: "upstream-failure");
            }

            // Only the id is mapped from the reply; a JSON null body gives a null created, and
            // then only the hostname gets stored.
            var created = await response.Content.ReadFromJsonAsync<DomainCreatedResponse>(cancellationToken)
                .ConfigureAwait(false);

            // Metadata is saved before success is returned, so a database error here is reported
            // as a failure although the domain exists upstream; a retry then goes through the 409
            // branch.
            await WriteMetadataAsync(
                context.Submission.Id,
                domainId: created?.Id,
                hostname: hostname,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return FormActionResult.Success(
                BuildOutput(created?.Id, hostname),
                $"domain '{hostname}' provisioned");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "DynamicForms ProvisionDomain: POST to {Path} failed for submission {SubmissionId}.",
                path, context.Submission.Id);
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }

    private async Task WriteMetadataAsync(
        Guid submissionId,
        string? domainId,
        string hostname,
        CancellationToken cancellationToken)
    {
        // Loads a tracked entity by id, so the edits below are saved by this context.
        var submission = await _db.FormSubmissions
            .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
            .ConfigureAwait(false);
        if (submission is null)
        {
            return; // submission disappeared mid-flight; nothing to annotate
        }

        // Existing metadata keys are kept; only this handler's keys are set or overwritten.
        var bag = HandlerSupport.ParseMetadataObject(submission.MetadataJson);
        if (!string.IsNullOrEmpty(domainId))
        {
            bag[DomainIdMetadataKey] = domainId;
        }
        bag[HostnameMetadataKey] = hostname;

        submission.MetadataJson = bag.ToJsonString();
        submission.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both keys are always serialized, e.g. {"domain_id":null,"hostname":"shop.example.com"} when
    /// no id is known.
    /// </summary>
    private static string BuildOutput(string? existingId, string hostname)
    {
        return JsonSerializer.Serialize(new
        {
            domain_id = existingId,
            hostname,
        });
    }

    /// <summary>
    /// Returns null for an absent key; the caller also treats an empty stored string as absent.
    /// </summary>
    private static string? ReadFromMetadata(string? metadataJson, string key)
    {
        var bag = ParseMetadata(metadataJson);
        return bag.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Non-string, non-null values are kept as raw JSON text, so a stored 5 reads back as "5". Null
    /// values are dropped. Invalid JSON or a non-object root yields an empty bag, which skips the
    /// idempotency check; on write it is replaced (see <see cref="HandlerSupport.ParseMetadataObject"/>).
    /// </summary>
    private static Dictionary<string, string> ParseMetadata(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // Ordinal comparison makes lookups case-sensitive, so a key differing only in case is
            // not found.
            var bag = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    bag[property.Name] = property.Value.GetString() ?? string.Empty;
                }
                else if (property.Value.ValueKind != JsonValueKind.Null)
                {
                    bag[property.Name] = property.Value.GetRawText();
                }
            }

            return bag;
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Keeps the first max characters and appends an ellipsis, so a 600-character body becomes 500
    /// characters plus "…"; null or empty input is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Reply model with only Id; other fields in the response body are ignored.
    /// </summary>
    private sealed class DomainCreatedResponse
    {
        public string? Id { get; set; }
    }
}
