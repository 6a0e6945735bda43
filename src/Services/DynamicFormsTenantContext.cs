/*
 * Supplies the tenant id and super-admin flag for the current request. It checks a scoped override
 * first and otherwise reads the HTTP context's user claims. ResolveTenantId is static and works on
 * any ClaimsPrincipal, independent of the HTTP context.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Services;

/// <summary>
/// Default <see cref="IDynamicFormsTenantContext"/>. Derives <see cref="CurrentTenantId"/>
/// from JWT claims so the tenant resolution stays HTTP-context-aware.
///
/// Tenant resolution precedence:
/// <list type="number">
///   <item><c>active_app</c> — authoritative when present.</item>
///   <item>First entry in <c>app_memberships[*].appId</c> — silent fallback
///         when <c>active_app</c> is missing.</item>
///   <item><c>eldatro_application_id</c> — transitional fallback for the
///         older JWT shape.</item>
/// </list>
/// </summary>
public class DynamicFormsTenantContext : IDynamicFormsTenantContext
{
    private const string ActiveAppClaim = "active_app";
    private const string AppMembershipsClaim = "app_memberships";
    private const string DeprecatedEldaTroClaim = "eldatro_application_id";
    private const string SuperAdminRole = "SuperAdmin";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly TenantOverrideAccessor? _override;

    /// <summary>
    /// With this constructor the override is null, so both properties come only from the request
    /// principal.
    /// </summary>
    public DynamicFormsTenantContext(
        IHttpContextAccessor httpContextAccessor)
        : this(httpContextAccessor, null) { }

    public DynamicFormsTenantContext(
        IHttpContextAccessor httpContextAccessor,
        TenantOverrideAccessor? @override)
    {
        _httpContextAccessor = httpContextAccessor;
        _override = @override;
    }

    public Guid? CurrentTenantId
    {
        get
        {
            // A set override wins even when there is no HTTP context, so code running outside a
            // request can still act as a chosen tenant.
            if (_override?.OverrideTenantId is { } overrideValue) return overrideValue;
            var principal = _httpContextAccessor.HttpContext?.User;
            // No request or no authenticated principal yields null rather than some default
            // tenant.
            if (principal is null) return null;
            return ResolveTenantId(principal);
        }
    }

    public bool IsSuperAdmin
    {
        get
        {
            // An override of false also wins, hiding a SuperAdmin role the principal may actually
            // hold.
            if (_override?.OverrideSuperAdmin is { } overrideValue) return overrideValue;
            var principal = _httpContextAccessor.HttpContext?.User;
            if (principal is null) return false;
            return principal.IsInRole(SuperAdminRole);
        }
    }

    internal static Guid? ResolveTenantId(ClaimsPrincipal principal)
    {
        // An active_app value that is missing or not a valid GUID falls through to the next source
        // instead of returning null.
        if (Guid.TryParse(principal.FindFirst(ActiveAppClaim)?.Value, out var activeApp))
            return activeApp;

        var membershipsJson = principal.FindFirst(AppMembershipsClaim)?.Value;
        if (!string.IsNullOrWhiteSpace(membershipsJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(membershipsJson);
                // Only the first array element is examined: for [{"appId":"x"},{"appId":<valid
                // guid>}] the second entry is never tried and resolution moves straight on to the
                // legacy claim.
                if (doc.RootElement.ValueKind == JsonValueKind.Array
                    && doc.RootElement.GetArrayLength() > 0
                    && doc.RootElement[0].TryGetProperty("appId", out var appIdProp)
                    && appIdProp.ValueKind == JsonValueKind.String
                    && Guid.TryParse(appIdProp.GetString(), out var firstMembership))
                {
                    return firstMembership;
                }
            }
            catch (JsonException)
            {
                // Ignore malformed memberships — other fallbacks still apply.
            }
        }

        if (Guid.TryParse(principal.FindFirst(DeprecatedEldaTroClaim)?.Value, out var legacyAppId))
            return legacyAppId;

        // Null when no source yields a GUID; callers get no tenant rather than an exception.
        return null;
    }
}
