using System.Collections.Concurrent;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data.Entities;

namespace MelnoLia.DynamicForms.Runtime;

/// <summary>
/// Maps handler keys to their <see cref="IFormActionHandler"/> implementation types.
/// All access is serialized through a lock.
/// </summary>
public sealed class FormActionHandlerRegistry
{
    /// <summary>
    /// Keys use ordinal comparison, so they are case-sensitive: "Email" and "email" are separate
    /// handlers.
    /// </summary>
    private readonly Dictionary<string, Type> _byKey = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public void Register(string key, Type implementationType)
    {
        // Rejects null, empty and whitespace-only keys before taking the lock.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Handler key must be a non-empty string.", nameof(key));
        }
        ArgumentNullException.ThrowIfNull(implementationType);
        if (!typeof(IFormActionHandler).IsAssignableFrom(implementationType))
        {
            throw new ArgumentException(
                $"{implementationType.FullName} does not implement IFormActionHandler.",
                nameof(implementationType));
        }

        // The type check runs before the lock, so an invalid type throws without ever touching the
        // map.
        lock (_gate)
        {
            if (_byKey.TryGetValue(key, out var existing))
            {
                // Re-registration of the exact same handler type is a no-op (idempotent for
                // tests that re-host). Rebinding to a different type is a deployment bug.
                if (existing == implementationType)
                {
                    return;
                }
                throw new InvalidOperationException(
                    $"Handler key '{key}' is already registered to {existing.FullName}; " +
                    $"refusing to silently rebind to {implementationType.FullName}.");
            }
            _byKey[key] = implementationType;
        }
    }

    public bool TryGetHandlerType(string key, out Type implementationType)
    {
        lock (_gate)
        {
            if (_byKey.TryGetValue(key, out var type))
            {
                implementationType = type;
                return true;
            }
        }

        // Callers must check the return value. On a miss the out value is null despite its
        // non-nullable type.
        implementationType = null!;
        return false;
    }

    public IReadOnlyDictionary<string, Type> Snapshot()
    {
        lock (_gate)
        {
            // Returns a copy so callers can enumerate it without holding the lock, and later
            // registrations do not change it.
            return new Dictionary<string, Type>(_byKey, StringComparer.Ordinal);
        }
    }
}
