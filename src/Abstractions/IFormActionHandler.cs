namespace MelnoLia.DynamicForms.Abstractions;

/// <summary>
/// One action kind (email, webhook, ...). The runner resolves it by its registered key and records
/// the returned result as an execution row.
/// </summary>
public interface IFormActionHandler
{
    Task<FormActionResult> ExecuteAsync(FormActionExecutionContext context, CancellationToken cancellationToken);
}

/// <summary>
/// Marks an <see cref="IFormActionHandler"/> for registration under <see cref="Key"/> by the
/// assembly scan.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FormActionHandlerAttribute(string key) : Attribute
{
    public string Key { get; } = key;

    /// <summary>Label shown in the handler list; derived from the type name when unset.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Short description of the config JSON the handler reads.</summary>
    public string? ConfigSchemaHint { get; set; }
}

/// <summary>What a handler gets to work with for one attempt.</summary>
public sealed class FormActionExecutionContext
{
    /// <summary>The bound action, with the config JSON the handler reads.</summary>
    public required FormActionDto Action { get; init; }
    public required FormSubmissionDto Submission { get; init; }
    public Guid? TenantId { get; init; }
    public int AttemptNumber { get; init; }
    public string? ActorUserId { get; init; }
}

/// <summary>The outcome of one handler attempt.</summary>
public sealed class FormActionResult
{
    public FormActionExecutionStatus Status { get; init; }
    public string? OutputJson { get; init; }
    public string? Note { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorCode { get; init; }

    public static FormActionResult Success(string? output, string? note = null) =>
        new() { Status = FormActionExecutionStatus.Succeeded, OutputJson = output, Note = note };

    public static FormActionResult Failed(string message, string? errorCode = null) =>
        new() { Status = FormActionExecutionStatus.Failed, ErrorMessage = message, ErrorCode = errorCode };
}
