namespace MelnoLia.DynamicForms.Data.Entities;

/// <summary>
/// Tenant-scoping marker. NULL <see cref="TenantId"/> means the row is global.
/// </summary>
public interface ITenantScoped
{
    /// <summary>
    /// Null marks a global row, so tenant filters must treat null as visible to every tenant rather
    /// than as no match.
    /// </summary>
    Guid? TenantId { get; set; }
}
