using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Runtime;

/// <summary>
/// Pairs a stable handler key with the concrete <see cref="IFormActionHandler"/> type.
/// </summary>
public sealed record FormActionHandlerRegistration(string Key, Type ImplementationType);
