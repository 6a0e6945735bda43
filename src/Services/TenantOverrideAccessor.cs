namespace MelnoLia.DynamicForms.Services;

/// <summary>
/// Holds an override of the current tenant and of the super-admin flag for a single
/// system-driven run.
/// </summary>
public sealed class TenantOverrideAccessor
{
    /// <summary>
    /// Null means no tenant override, and the normal tenant resolution applies.
    /// </summary>
    public Guid? OverrideTenantId { get; set; }

    /// <summary>
    /// When non-null, replaces the claim-derived <c>SuperAdmin</c> bit for the current run.
    /// Used by background reconcilers that need to read across all tenants. The override
    /// is intentionally only for in-process / system actions — never wire it to user input.
    /// </summary>
    public bool? OverrideSuperAdmin { get; set; }

    /// <summary>
    /// True when either override is set. A run with only OverrideSuperAdmin still counts as
    /// overridden.
    /// </summary>
    public bool HasAny => OverrideTenantId.HasValue || OverrideSuperAdmin.HasValue;
}
