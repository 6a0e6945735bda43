namespace MelnoLia.DynamicForms.Abstractions;

/// <summary>
/// The tenant of the current caller, read by the query filters and the controllers.
/// </summary>
public interface IDynamicFormsTenantContext
{
    /// <summary>Null when no tenant can be resolved.</summary>
    Guid? CurrentTenantId { get; }

    /// <summary>True when the caller may see and edit every tenant's rows.</summary>
    bool IsSuperAdmin { get; }
}
