/*
 * Grants a user a role in an app by POSTing to the auth server's admin API, then maps the reply to
 * an action result. ExecuteAsync resolves both ids through ResolveId, checks the named HttpClient
 * and then sends one request; any failure before that point returns without contacting the server.
 * An HTTP 409 counts as success, so rerunning the action after the membership exists still
 * succeeds. Other non-success replies and thrown exceptions become failed results, each with its
 * own error code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Handlers.Configuration;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// MelnoLia-owned handler: grants a user a membership of an app on the auth server. The user and
/// app ids come from the config or from the submission fields it names.
/// </summary>
[FormActionHandler(DynamicFormsHandlerKeys.GrantAppMembership)]
public sealed class GrantAppMembershipHandler : IFormActionHandler
{
    private const string DefaultPath = "api/admin/passport/app-memberships";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<GrantAppMembershipHandler> _logger;

    public GrantAppMembershipHandler(IHttpClientFactory httpClientFactory, ILogger<GrantAppMembershipHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<GrantAppMembershipConfig>(context.Action.ConfigJson);
        if (config is null)
        {
            return FormActionResult.Failed(
                "GrantAppMembershipConfig is required (UserId/UserIdField, AppId/AppIdField, Role).",
                errorCode: "missing-config");
        }

        var values = context.Submission.Values;
        var userId = ResolveId(config.UserId, config.UserIdField, values);
        var appId = ResolveId(config.AppId, config.AppIdField, values);
        // A null id means neither a static GUID nor a parseable field value was found, so no
        // request is sent.
        if (userId is null || appId is null)
        {
            return FormActionResult.Failed(
                "GrantAppMembershipConfig must give a GUID user id and app id, directly or through a submission field.",
                errorCode: "invalid-config");
        }

        var http = _httpClientFactory.CreateClient(DynamicFormsHttpClientNames.AuthServer);
        // The endpoint path is relative, so the POST needs a BaseAddress to resolve against; this
        // check reports the gap as a failed result rather than a thrown exception.
        if (http.BaseAddress is null)
        {
            return FormActionResult.Failed(
                "HttpClient 'DynamicForms.AuthServer' has no BaseAddress configured.",
                errorCode: "handler-not-configured");
        }

        var path = string.IsNullOrWhiteSpace(config.EndpointPath) ? DefaultPath : config.EndpointPath!;
        // The snake_case property names form the wire body, and Role is sent as given, null
        // included.
        var body = new { user_id = userId, app_id = appId, role = config.Role };
        // Serialised before the call so that a success, the 409 case included, reports the same
        // ids and role that were sent.
        var output = JsonSerializer.Serialize(body);

        try
        {
            using var response = await http.PostAsJsonAsync(path, body, cancellationToken).ConfigureAwait(false);

            // 409 Conflict: the user already holds a membership of this app.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return FormActionResult.Success(output, "membership already exists upstream (HTTP 409); idempotent no-op");
            }

            if (!response.IsSuccessStatusCode)
            {
                // The reply body goes into the failure message, cut to 500 characters by Truncate.
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return FormActionResult.Failed(
                    $"GrantAppMembership POST failed with HTTP {(int)response.StatusCode}: {Truncate(errorBody, 500)}",
                    errorCode: "upstream-failure");
            }

            return FormActionResult.Success(output, $"membership of app {appId} granted to user {userId}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "DynamicForms GrantAppMembership: POST to {Path} failed for submission {SubmissionId}.",
                path, context.Submission.Id);
            // Covers network errors, cancellation and a failed read of the error body; the
            // exception's type name becomes the error code.
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }

    /// <summary>The static id wins; otherwise the named field's value, when it parses as a GUID.</summary>
    private static Guid? ResolveId(Guid? staticId, string? fieldName, IReadOnlyDictionary<string, string?> values)
    {
        // A static id in the config wins even when a field name is also set.
        if (staticId is { } id)
        {
            return id;
        }

        // All three must hold: a non-blank field name, a submission value under that name, and
        // text that parses as a GUID; a value like 'ada' gives null.
        return !string.IsNullOrWhiteSpace(fieldName)
            && values.TryGetValue(fieldName, out var raw)
            && Guid.TryParse(raw, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Text of up to max characters is returned as is; longer text keeps its first max characters
    /// plus an ellipsis, so an 800-character body becomes 500 characters and '…'.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";
}
