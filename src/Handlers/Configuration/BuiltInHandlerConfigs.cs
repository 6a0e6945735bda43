namespace MelnoLia.DynamicForms.Handlers.Configuration;

/// <summary>
/// Configuration shape for the
/// <see cref="DynamicFormsHandlerKeys.SetSubmissionStatus"/>
/// built-in handler. Carries the target status the
/// submission should transition to plus an
/// optional free-form note.
/// </summary>
public sealed class SetSubmissionStatusConfig
{
    /// <summary>
    /// Target submission status as a string
    /// (matches the enum name).
    /// </summary>
    public string TargetStatus { get; set; } = string.Empty;

    /// <summary>Optional operator note. Placeholders
    /// (<c>{{fieldName}}</c>) are interpolated against
    /// the submission's values.</summary>
    public string? Note { get; set; }
}

/// <summary>
/// Configuration for the
/// <see cref="DynamicFormsHandlerKeys.Email"/> handler.
/// Recipient addresses + subject + body are all
/// placeholder-interpolatable against the submission's
/// values.
/// </summary>
public sealed class SendEmailConfig
{
    /// <summary>Primary recipients.</summary>
    public List<string> To { get; set; } = new();

    /// <summary>Optional recipient template, rendered
    /// against the submission's values.</summary>
    public string? ToTemplate { get; set; }

    /// <summary>Optional CC recipients.</summary>
    public List<string>? Cc { get; set; }

    /// <summary>Optional BCC recipients.</summary>
    public List<string>? Bcc { get; set; }

    /// <summary>Subject -- supports
    /// <c>{{fieldName}}</c> placeholders.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Body -- supports
    /// <c>{{fieldName}}</c> placeholders.</summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>When <c>true</c>, the body is sent as
    /// HTML; default <c>false</c> = plain
    /// text.</summary>
    public bool IsHtml { get; set; }
}

/// <summary>
/// Configuration for the
/// <see cref="DynamicFormsHandlerKeys.CreateDralaTecTicket"/>
/// handler (Title + Description + Priority + Category).
/// </summary>
public sealed class CreateDralaTecTicketConfig
{
    /// <summary>Title template -- placeholder-interpolated.</summary>
    public string SubjectTemplate { get; set; } = string.Empty;

    /// <summary>Body / description template --
    /// placeholder-interpolated.</summary>
    public string BodyTemplate { get; set; } = string.Empty;

    /// <summary>Optional explicit priority.</summary>
    public string? Priority { get; set; }

    /// <summary>Optional category.</summary>
    public string? Category { get; set; }

    /// <summary>Optional site endpoint path.</summary>
    public string? EndpointPath { get; set; }

    /// <summary>Optional operator-specified user GUID the
    /// ticket should be assigned to on creation.</summary>
    public Guid? AssignToUserId { get; set; }
}

/// <summary>
/// Configuration for the
/// <see cref="DynamicFormsHandlerKeys.GrantAppMembership"/>
/// handler. Specify a static
/// <see cref="UserId"/>/<see cref="AppId"/> pair OR a
/// form-field name carrying the value.
/// </summary>
public sealed class GrantAppMembershipConfig
{
    /// <summary>Role string written to the membership
    /// row. Default: <c>"Member"</c>.</summary>
    public string Role { get; set; } = "Member";

    /// <summary>Static target UserId.</summary>
    public Guid? UserId { get; set; }

    /// <summary>Form-field name carrying the target
    /// UserId, when the user GUID is itself an input on
    /// the form.</summary>
    public string? UserIdField { get; set; }

    /// <summary>Static target AppId.</summary>
    public Guid? AppId { get; set; }

    /// <summary>Form-field name carrying the target
    /// AppId.</summary>
    public string? AppIdField { get; set; }

    /// <summary>Optional site endpoint path.</summary>
    public string? EndpointPath { get; set; }
}

/// <summary>
/// Configuration for
/// <see cref="DynamicFormsHandlerKeys.ProvisionOAuthClient"/>.
/// </summary>
public sealed class ProvisionOAuthClientConfig
{
    /// <summary>
    /// Path of the endpoint to route the provisioning
    /// call through.
    /// </summary>
    public string? EndpointPath { get; set; }

    /// <summary>
    /// Template for the client-id. Placeholder
    /// interpolation against the submission's field values.
    /// </summary>
    public string ClientIdTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Template for the human-readable display name.
    /// Placeholder interpolation.
    /// </summary>
    public string DisplayNameTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Allowed redirect URIs for the new client.
    /// </summary>
    public List<string> RedirectUris { get; set; } = new();

    /// <summary>
    /// Optional post-logout redirect URIs.
    /// </summary>
    public List<string>? PostLogoutRedirectUris { get; set; }

    /// <summary>
    /// When <c>true</c>, the authorization code flow must
    /// use PKCE. Defaults true.
    /// </summary>
    public bool RequirePkce { get; set; } = true;

    /// <summary>
    /// OpenIddict <c>consentType</c>. Accepted:
    /// <c>explicit</c> (user prompted once),
    /// <c>systematic</c> (every call re-prompts),
    /// <c>implicit</c> (no prompt). Defaults to
    /// <c>"explicit"</c>.
    /// </summary>
    public string ConsentType { get; set; } = "explicit";

    /// <summary>
    /// When <c>true</c>, a client secret is generated.
    /// Defaults FALSE.
    /// </summary>
    public bool GenerateSecret { get; set; }
}

/// <summary>
/// Configuration for
/// <see cref="DynamicFormsHandlerKeys.ProvisionDomain"/>.
/// </summary>
public sealed class ProvisionDomainConfig
{
    /// <summary>
    /// Path of the endpoint to route the provisioning
    /// call through.
    /// </summary>
    public string? EndpointPath { get; set; }

    /// <summary>
    /// Hostname-template for the domain being provisioned.
    /// Placeholder interpolation — typical value
    /// <c>"{{Hostname.Value}}"</c>.
    /// </summary>
    public string HostnameTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Display name for operators. Supports placeholder
    /// interpolation.
    /// </summary>
    public string DisplayNameTemplate { get; set; } = string.Empty;

    /// <summary>
    /// AppKind string for the domain. Defaults to
    /// <c>"Generic"</c>.
    /// </summary>
    public string AppKind { get; set; } = "Generic";

    /// <summary>Default <c>true</c> — admin-provisioned
    /// domains are active by default.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Optional free-text notes.</summary>
    public string? Notes { get; set; }
}

/// <summary>
/// Configuration for the
/// <see cref="DynamicFormsHandlerKeys.Webhook"/> handler:
/// URL + headers + templated body plus a REQUIRED
/// HMAC-SHA256 signing secret. The handler computes the
/// signature over the exact POST body and emits it as an
/// <c>X-DynamicForms-Signature: sha256=&lt;hex&gt;</c>
/// header — receivers verify by comparing the header
/// against an HMAC they generate themselves from the
/// received body + the shared secret.
/// </summary>
/// <remarks>
/// <para>
/// <b>Idempotency</b> — the outgoing POST carries an
/// <c>X-DynamicForms-Submission</c> header with the
/// submission Id; receivers should dedupe on that to
/// guard against retries.
/// </para>
/// </remarks>
public sealed class WebhookHandlerConfig
{
    /// <summary>
    /// Target URL. Must be an absolute
    /// <c>http://</c>/<c>https://</c> URL.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Body template — JSON or free-form text with
    /// <c>{{fieldName}}</c> placeholders.
    /// </summary>
    public string BodyTemplate { get; set; } = string.Empty;

    /// <summary>
    /// Content-Type header. Default
    /// <c>application/json; charset=utf-8</c>. Operator can
    /// override for non-JSON receivers (XML, etc.).
    /// </summary>
    public string? ContentType { get; set; }

    /// <summary>
    /// Optional extra headers, e.g. a static
    /// <c>Authorization: Bearer ...</c> token.
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>
    /// Shared HMAC-SHA256 signing secret. Required —
    /// <see cref="WebhookHandler"/> fails when null/empty
    /// so a misconfigured webhook can't go on the wire
    /// unsigned.
    /// </summary>
    public string? SigningSecret { get; set; }

    /// <summary>
    /// Optional per-call timeout in milliseconds. Defaults
    /// to 10s. Clamped to <c>[1s, 60s]</c> defensively.
    /// </summary>
    public int? TimeoutMilliseconds { get; set; }
}

/// <summary>
/// Configuration for the
/// <see cref="DynamicFormsHandlerKeys.CSharpScript"/>
/// built-in handler. Carries an inline Roslyn script
/// body plus optional execution-time budget.
/// </summary>
public sealed class CSharpScriptHandlerConfig
{
    /// <summary>
    /// Roslyn script body.
    /// </summary>
    public string ScriptBody { get; set; } = string.Empty;

    /// <summary>
    /// Maximum wall-clock time the script is allowed to
    /// run, in milliseconds.
    /// </summary>
    public int? ExecutionTimeoutMilliseconds { get; set; }

    /// <summary>
    /// Optional cosmetic label. Useful for distinguishing
    /// multiple script handlers on the same trigger.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// SHA-256 as uppercase 64-char hex of the UTF-8 script
    /// body, captured by the author.
    /// </summary>
    public string? ScriptHash { get; set; }
}
