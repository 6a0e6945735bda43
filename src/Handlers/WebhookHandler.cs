using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Handlers.Configuration;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// Built-in <c>webhook</c> action handler. Defines a signed
/// outbound POST to a caller-supplied URL with a
/// templated body.
/// </summary>
/// <remarks>
/// <para>
/// <b>Body construction</b> — <see cref="WebhookHandlerConfig.BodyTemplate"/>
/// is JSON (or arbitrary text) with <c>{{fieldName}}</c>
/// placeholders.
/// </para>
/// <para>
/// <b>Signature header</b> — every outgoing POST carries an
/// <c>X-DynamicForms-Signature: sha256=&lt;hex&gt;</c> header
/// computed over the EXACT body bytes (after interpolation),
/// signed with <see cref="WebhookHandlerConfig.SigningSecret"/>
/// using HMAC-SHA256. Receivers verify by re-computing the
/// hash over the received body with the same secret. The
/// secret is REQUIRED.
/// </para>
/// <para>
/// <b>HTTP client</b> — uses
/// <see cref="IHttpClientFactory"/> with the
/// <c>"DynamicForms.Webhook"</c> named client. The handler
/// does NOT implement its own retry loop.
/// </para>
/// <para>
/// <b>Per-call timeout</b> —
/// <see cref="WebhookHandlerConfig.TimeoutMilliseconds"/>
/// is enforced via linked <see cref="CancellationTokenSource"/>
/// so a hanging receiver can't pin the caller.
/// </para>
/// </remarks>
[FormActionHandler(
    "webhook",
    DisplayName = "Webhook (HMAC-signed POST)",
    ConfigSchemaHint = "Url, BodyTemplate, SigningSecret, Headers?, ContentType?, TimeoutMilliseconds?")]
public sealed class WebhookHandler : IFormActionHandler
{
    /// <summary>The signature header name the handler writes on
    /// every outgoing POST. Receivers verify by computing
    /// HMAC-SHA256 over the received body with the shared
    /// secret and comparing it to this header in
    /// constant-time.</summary>
    public const string SignatureHeaderName = "X-DynamicForms-Signature";

    /// <summary>
    /// Used when TimeoutMilliseconds is null; any configured value, including zero or negative, is
    /// clamped into the 1s to 60s range instead.
    /// </summary>
    private const int DefaultTimeoutMs = 10_000;
    private const int MinTimeoutMs = 1_000;
    private const int MaxTimeoutMs = 60_000;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WebhookHandler> _logger;

    public WebhookHandler(IHttpClientFactory httpClientFactory, ILogger<WebhookHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<WebhookHandlerConfig>(context.Action.ConfigJson);
        // Whitespace-only Url or BodyTemplate counts as missing, so such configs fail here before
        // any network work is attempted.
        if (config is null || string.IsNullOrWhiteSpace(config.Url) || string.IsNullOrWhiteSpace(config.BodyTemplate))
        {
            return FormActionResult.Failed(
                "WebhookHandlerConfig requires Url + BodyTemplate.",
                "missing-config");
        }

        // An empty secret fails, but a whitespace-only secret passes this check and is used as the
        // HMAC key.
        if (string.IsNullOrEmpty(config.SigningSecret))
        {
            // An unsigned POST is indistinguishable from an
            // attacker who learned the URL, so every consumer
            // must supply a secret.
            return FormActionResult.Failed(
                "WebhookHandlerConfig.SigningSecret is required — webhook receivers MUST be able to verify body integrity.",
                "missing-config");
        }

        // A relative URL or any scheme other than http or https is rejected before the request is
        // built.
        if (!Uri.TryCreate(config.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return FormActionResult.Failed(
                $"WebhookHandlerConfig.Url must be an absolute http/https URL (was: '{config.Url}').",
                "invalid-config");
        }

        var body = HandlerSupport.Interpolate(config.BodyTemplate, context.Submission.Values);
        // Interpolation can turn a non-empty template into an empty string, so the body is checked
        // again after rendering.
        if (string.IsNullOrEmpty(body))
        {
            return FormActionResult.Failed(
                "WebhookHandlerConfig.BodyTemplate produced an empty body after interpolation.",
                "invalid-config");
        }

        var contentType = string.IsNullOrWhiteSpace(config.ContentType)
            ? "application/json; charset=utf-8"
            : config.ContentType!;

        // The body is encoded once and the same bytes are both signed and sent, so the signature
        // matches what goes on the wire.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var signature = ComputeHmacSha256Hex(bodyBytes, config.SigningSecret!);

        // For example, 500 becomes 1000, 90000 becomes 60000, and null becomes 10000.
        var timeoutMs = Math.Clamp(config.TimeoutMilliseconds ?? DefaultTimeoutMs, MinTimeoutMs, MaxTimeoutMs);

        var client = _httpClientFactory.CreateClient("DynamicForms.Webhook");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new ByteArrayContent(bodyBytes),
        };
        // An unparseable ContentType is dropped silently, and the request then goes out without a
        // Content-Type header.
        if (MediaTypeHeaderValue.TryParse(contentType, out var contentTypeValue))
        {
            request.Content.Headers.ContentType = contentTypeValue;
        }

        if (config.Headers is not null)
        {
            foreach (var (name, value) in config.Headers)
            {
                // Blank header names are skipped, and a caller-supplied signature header is
                // discarded in any letter case.
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (string.Equals(name, SignatureHeaderName, StringComparison.OrdinalIgnoreCase)) continue;
                // Content headers such as Content-Language are rejected on the request header
                // collection, so they fall back to the content headers.
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
        }

        // Always stamp the canonical signature header AFTER
        // any caller-supplied headers — a caller cannot
        // accidentally (or maliciously) clobber it via the
        // Headers dictionary.
        request.Headers.TryAddWithoutValidation(SignatureHeaderName, "sha256=" + signature);
        // Receivers can dedupe on the submission Id, since the same Id is sent on every attempt.
        request.Headers.TryAddWithoutValidation("X-DynamicForms-Submission", context.Submission.Id.ToString());
        request.Headers.TryAddWithoutValidation("X-DynamicForms-Attempt", context.AttemptNumber.ToString());

        // Linking keeps caller cancellation working while CancelAfter adds the per-call timeout on
        // top of it.
        using var perCallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        perCallCts.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));

        try
        {
            // The named client keeps its own 120s Timeout; the clamped per-call timeout is at most
            // 60s and so is normally the limit that applies.
            using var response = await client.SendAsync(request, perCallCts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Reading the error body shares the same token, so a slow error response still
                // counts against the per-call timeout.
                var responseBody = await response.Content.ReadAsStringAsync(perCallCts.Token).ConfigureAwait(false);
                return FormActionResult.Failed(
                    $"Webhook POST to {uri} returned HTTP {(int)response.StatusCode}: {Truncate(responseBody, 500)}",
                    "upstream-failure");
            }

            // The outcome records the signature value, which is derived from the body and is not
            // the secret itself.
            var outcomeJson = JsonSerializer.Serialize(new
            {
                url = uri.ToString(),
                statusCode = (int)response.StatusCode,
                signature = "sha256=" + signature,
                attempt = context.AttemptNumber,
            });

            return FormActionResult.Success(
                outcomeJson,
                $"webhook delivered (HTTP {(int)response.StatusCode})");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "DynamicForms WebhookHandler: timed out after {TimeoutMs}ms for submission {SubmissionId} attempt {Attempt}.",
                timeoutMs,
                context.Submission.Id,
                context.AttemptNumber);
            return FormActionResult.Failed(
                $"Webhook POST to {uri} timed out after {timeoutMs}ms.",
                "timeout");
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "DynamicForms WebhookHandler: POST to {Url} threw on submission {SubmissionId} attempt {Attempt}.",
                uri,
                context.Submission.Id,
                context.AttemptNumber);
            // Any other failure uses the exception type name as the failure code.
            return FormActionResult.Failed(ex.Message, ex.GetType().Name);
        }
    }

    private static string ComputeHmacSha256Hex(byte[] body, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(body);
        // Lowercase hex, for example a 32-byte hash becomes 64 characters, is the value after the
        // "sha256=" prefix.
        return Convert.ToHexStringLower(hash);
    }

    private static string? Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Cutting at 500 characters and appending an ellipsis gives at most 501 characters.
        return s.Length > max ? s[..max] + "…" : s;
    }
}
