/*
 * Holds the string keys under which the bundled handlers are registered and looked up. It also
 * holds the names of the named HTTP clients that handlers use.
 */
namespace MelnoLia.DynamicForms.Handlers;

/// <summary>Registry constants for the bundled handler types shipped with the library.</summary>
public static class DynamicFormsHandlerKeys
{
    public const string SetSubmissionStatus = "set-submission-status";
    public const string SendEmail = "send-email";
    public const string CreateDralaTecTicket = "create-dralatec-ticket";
    public const string GrantAppMembership = "grant-app-membership";
    public const string ProvisionOAuthClient = "provision-oauth-client";
    public const string ProvisionDomain = "provision-domain";
    public const string Webhook = "webhook";
    public const string CsharpScript = "csharp-script";
}

/// <summary>
/// Names for named HTTP clients. A client must be registered and requested under the same string
/// for its configuration to apply.
/// </summary>
public static class DynamicFormsHttpClientNames
{
    public const string DralaTec = "DynamicForms.DralaTec";
    public const string AuthServer = "DynamicForms.AuthServer";
    public const string Webhook = "DynamicForms.Webhook";
}
