/*
 * Creates an OAuth/OIDC client on the auth server for an approved submission and stores the
 * resulting client id, and any generated secret, in the submission's metadata JSON. ExecuteAsync
 * validates the action config and interpolates the client id, display name and redirect URI lists
 * from submission values. It then either returns early on a recorded client id or POSTs to the
 * auth server. Both a 2xx reply and a 409 Conflict lead to WriteMetadataAsync, which merges the
 * keys into the stored metadata and saves through the shared database context, so later attempts
 * skip the POST.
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
/// MelnoLia-owned handler: provisions an OAuth/OIDC client on the
/// auth server when an integration request is approved.
/// On success the returned client_id and (one-time-visible) client_secret
/// are persisted in submission.MetadataJson.
/// </summary>
[FormActionHandler("provision-oauth-client")]
public sealed class ProvisionOAuthClientHandler : IFormActionHandler
{
    /// <summary>
    /// Read by the precheck and written on both the created and the 409 paths; any non-empty stored
    /// value makes later runs return success without calling the server.
    /// </summary>
    public const string ClientIdMetadataKey = "dynamic_forms.oauth_client_id";
    /// <summary>
    /// Written only when GenerateSecret is on and the reply carried a non-empty secret; the action
    /// output never contains it.
    /// </summary>
    public const string ClientSecretMetadataKey = "dynamic_forms.oauth_client_secret";
    private const string DefaultPath = "api/admin/passport/sso-clients";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DynamicFormsDbContext _db;
    private readonly ILogger<ProvisionOAuthClientHandler> _logger;

    public ProvisionOAuthClientHandler(
        IHttpClientFactory httpClientFactory,
        DynamicFormsDbContext db,
        ILogger<ProvisionOAuthClientHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _db = db;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<ProvisionOAuthClientConfig>(context.Action.ConfigJson);
        if (config is null
            || string.IsNullOrWhiteSpace(config.ClientIdTemplate)
            || string.IsNullOrWhiteSpace(config.DisplayNameTemplate))
        {
            return FormActionResult.Failed(
                "ProvisionOAuthClientConfig requires ClientIdTemplate + DisplayNameTemplate.",
                errorCode: "missing-config");
        }

        var values = context.Submission.Values;
        // The client id is sent as interpolated, with no trimming or case folding.
        var clientId = HandlerSupport.Interpolate(config.ClientIdTemplate, values);
        var displayName = HandlerSupport.Interpolate(config.DisplayNameTemplate, values);
        // Whitespace-only results fail here too, a stricter test than a plain empty check.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(displayName))
        {
            return FormActionResult.Failed(
                "ClientIdTemplate / DisplayNameTemplate evaluated empty after field interpolation.",
                errorCode: "invalid-config");
        }

        // Idempotency precheck.
        var existingId = ReadFromMetadata(context.Submission.MetadataJson, ClientIdMetadataKey);
        // The secret is not read back on this path, so the output reports secret_issued false even
        // if a secret was stored earlier.
        if (!string.IsNullOrEmpty(existingId))
        {
            return FormActionResult.Success(
                BuildOutput(existingId, secret: null),
                "OAuth client already provisioned on a prior attempt; idempotent no-op");
        }

        var http = _httpClientFactory.CreateClient("DynamicForms.AuthServer");
        if (http.BaseAddress is null)
        {
            return FormActionResult.Failed(
                "HttpClient 'DynamicForms.AuthServer' has no BaseAddress configured.",
                errorCode: "handler-not-configured");
        }

        // The null-forgiving operator holds because the whitespace check has just ruled out null.
        var path = string.IsNullOrWhiteSpace(config.EndpointPath) ? DefaultPath : config.EndpointPath!;
        // Both redirect lists are interpolated element by element from submission values; the
        // flags and consent type go straight from config.
        var body = new
        {
            client_id = clientId,
            display_name = displayName,
            generate_secret = config.GenerateSecret,
            require_pkce = config.RequirePkce,
            consent_type = config.ConsentType,
            redirect_uris = HandlerSupport.InterpolateAll(config.RedirectUris, values),
            post_logout_redirect_uris = HandlerSupport.InterpolateAll(config.PostLogoutRedirectUris, values),
        };

        try
        {
            using var response = await http.PostAsJsonAsync(path, body, cancellationToken).ConfigureAwait(false);

            // The requested client id is recorded as-is here, since no reply body is read to
            // confirm it.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // Already exists upstream — treat as idempotent.
                await WriteMetadataAsync(
                    context.Submission.Id,
                    clientId: clientId,
                    secret: null,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                return FormActionResult.Success(
                    BuildOutput(clientId, secret: null),
                    "OAuth client already exists upstream (HTTP 409); idempotent no-op");
            }

            // Any non-2xx status other than 409 lands here; the reply body is cut to 500
            // characters for the message.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return FormActionResult.Failed(
                    $"ProvisionOAuthClient POST failed with HTTP {(int)response.StatusCode}: {Truncate(errorBody, 500)}",
                    errorCode: "upstream-failure");
            }

            var created = await response.Content.ReadFromJsonAsync<CreateOAuthClientResponse>(cancellationToken)
                .ConfigureAwait(false);

            // Prefers the id the server reports: a request for "App-One" answered with "app-one"
            // stores "app-one"; falls back to the requested id when the reply has no
            // client.clientId.
            var resolvedClientId = created?.Client?.ClientId ?? clientId;
            // A secret in the reply is dropped unless the config asked for one.
            var secret = config.GenerateSecret ? created?.ClientSecret : null;

            // Metadata is saved before success is returned, so a database error here is caught
            // below and reported as a failure although the client exists upstream; a retry then
            // takes the 409 branch.
            await WriteMetadataAsync(
                context.Submission.Id,
                clientId: resolvedClientId,
                secret: secret,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return FormActionResult.Success(
                BuildOutput(resolvedClientId, secret),
                $"OAuth client '{resolvedClientId}' provisioned");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "DynamicForms ProvisionOAuthClient: POST to {Path} failed for submission {SubmissionId}.",
                path, context.Submission.Id);
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }

    private async Task WriteMetadataAsync(
        Guid submissionId,
        string clientId,
        string? secret,
        CancellationToken cancellationToken)
    {
        // Loads a tracked entity by id; if the row is gone the method returns and the caller still
        // reports success.
        var submission = await _db.FormSubmissions
            .FirstOrDefaultAsync(s => s.Id == submissionId, cancellationToken)
            .ConfigureAwait(false);
        if (submission is null)
        {
            return;
        }

        // Other keys in the stored object survive; only the client id and secret keys are set.
        var bag = HandlerSupport.ParseMetadataObject(submission.MetadataJson);
        bag[ClientIdMetadataKey] = clientId;
        if (!string.IsNullOrEmpty(secret))
        {
            bag[ClientSecretMetadataKey] = secret;
        }

        submission.MetadataJson = bag.ToJsonString();
        submission.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Output looks like {"client_id":"app-one","secret_issued":true}; the secret only decides the
    /// boolean.
    /// </summary>
    private static string BuildOutput(string? clientId, string? secret)
    {
        return JsonSerializer.Serialize(new
        {
            client_id = clientId,
            // Note: deliberately does NOT echo the raw secret in the action
            // output blob. The metadata-key persistence above is the canonical
            // location; the action output is rendered to the admin UI history.
            secret_issued = !string.IsNullOrEmpty(secret),
        });
    }

    private static string? ReadFromMetadata(string? metadataJson, string key)
    {
        var bag = ParseMetadata(metadataJson);
        return bag.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Strings are stored as text, other non-null values as raw JSON text, and nulls are skipped;
    /// blank, invalid or non-object JSON yields an empty map, so the precheck finds nothing.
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
    /// Keeps the first max characters plus "…", so a 600-character body becomes 500 plus the
    /// ellipsis; null or empty input is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Reply shape read from the create call: a nested client object plus a top-level secret; web
    /// JSON defaults match camelCase keys such as clientSecret.
    /// </summary>
    private sealed class CreateOAuthClientResponse
    {
        public OAuthClientPayload? Client { get; set; }
        public string? ClientSecret { get; set; }
    }

    private sealed class OAuthClientPayload
    {
        public string? ClientId { get; set; }
    }
}
