/*
 * Runs an action's inline C# script against a submission and turns its return value into the
 * action's output. ExecuteAsync reads the config and checks the optional SHA-256 pin. It then
 * compiles the body with the shared script options, and the first stage that fails ends the call
 * with its own error code. Only after a clean compile does it fill a fresh CSharpScriptGlobals
 * from the execution context and run the script under a time budget. Those globals are the only
 * state the script is handed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.Logging;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Handlers.Configuration;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// MelnoLia-owned handler: runs an inline C# script against the submission. The script sees
/// <see cref="CSharpScriptGlobals"/> as globals; its return value is serialised as the output.
/// </summary>
[FormActionHandler(
    DynamicFormsHandlerKeys.CsharpScript,
    DisplayName = "C# script",
    ConfigSchemaHint = "ScriptBody, ScriptHash?, ExecutionTimeoutMilliseconds?, DisplayName?")]
public sealed class CSharpScriptHandler : IFormActionHandler
{
    /// <summary>
    /// Used when the config leaves ExecutionTimeoutMilliseconds null; a set value replaces it, so
    /// 200 gives a 200 ms budget.
    /// </summary>
    private const int DefaultTimeoutMs = 5_000;

    /// <summary>
    /// Built once and shared by every run: it references the assembly that defines
    /// FormSubmissionDto so scripts can use the types on their globals, and it imports the listed
    /// namespaces so bodies need no using lines of their own.
    /// </summary>
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .AddReferences(typeof(FormSubmissionDto).Assembly)
        .AddImports("System", "System.Linq", "System.Collections.Generic", "System.Threading.Tasks");

    private readonly ILogger<CSharpScriptHandler> _logger;

    public CSharpScriptHandler(ILogger<CSharpScriptHandler> logger)
    {
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        var config = HandlerSupport.DeserialiseConfig<CSharpScriptHandlerConfig>(context.Action.ConfigJson);
        // A missing, blank or unparsable config, or a body of only whitespace, ends here before
        // anything is compiled.
        if (config is null || string.IsNullOrWhiteSpace(config.ScriptBody))
        {
            return FormActionResult.Failed("CSharpScriptHandlerConfig.ScriptBody is required.", errorCode: "missing-config");
        }

        // The hash pins the body the author reviewed; any other body is refused before it compiles.
        if (!string.IsNullOrEmpty(config.ScriptHash)
            && !string.Equals(
                config.ScriptHash,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(config.ScriptBody))),
                StringComparison.Ordinal))
        {
            // Convert.ToHexString gives upper-case hex and the comparison is ordinal, so a stored
            // hash must be upper-case to match; an empty or null ScriptHash skips the check.
            return FormActionResult.Failed(
                "CSharpScriptHandlerConfig.ScriptHash does not match the SHA-256 of ScriptBody.",
                errorCode: "invalid-config");
        }

        var script = CSharpScript.Create<object>(config.ScriptBody, Options, typeof(CSharpScriptGlobals));
        // Only error diagnostics stop the run, and warnings are dropped; compiling before the
        // globals are built lets a broken body fail without running at all.
        var errors = script.Compile(cancellationToken).Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        if (errors.Count > 0)
        {
            // Each diagnostic's text carries its location and message, so a body of 'return nope;'
            // yields an error that names nope.
            return FormActionResult.Failed(string.Join(Environment.NewLine, errors), errorCode: "compile-error");
        }

        var globals = new CSharpScriptGlobals
        {
            Values = context.Submission.Values,
            Submission = context.Submission,
            TenantId = context.TenantId,
            ActorUserId = context.ActorUserId,
            AttemptNumber = context.AttemptNumber,
        };
        var timeout = TimeSpan.FromMilliseconds(config.ExecutionTimeoutMilliseconds ?? DefaultTimeoutMs);

        try
        {
            // Run on the pool so a script that never yields still leaves this call at the timeout.
            var state = await Task.Run(() => script.RunAsync(globals, cancellationToken), cancellationToken)
                .WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
            // A null return leaves the output null; anything else is JSON-serialised, so a string
            // result ADA:1:Submitted is stored with its quotes.
            var output = state.ReturnValue is null ? null : JsonSerializer.Serialize(state.ReturnValue);
            return FormActionResult.Success(output, $"script {config.DisplayName ?? "csharp-script"} ran");
        }
        catch (TimeoutException)
        {
            // WaitAsync throws TimeoutException once the budget passes; with the default the
            // message reads 'Script ran past its 5000 ms budget.'
            return FormActionResult.Failed($"Script ran past its {timeout.TotalMilliseconds} ms budget.", errorCode: "timeout");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "DynamicForms CSharpScript: script threw on submission {SubmissionId} attempt {Attempt}.",
                context.Submission.Id, context.AttemptNumber);
            // Everything else, whether a script exception or a cancellation through
            // cancellationToken, is logged and reported with the exception's type name as the
            // error code.
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }
}

/// <summary>What a csharp-script action's script sees as globals.</summary>
public sealed class CSharpScriptGlobals
{
    public IReadOnlyDictionary<string, string?> Values { get; init; } = new Dictionary<string, string?>();
    public FormSubmissionDto Submission { get; init; } = new();
    public Guid? TenantId { get; init; }
    public string? ActorUserId { get; init; }
    public int AttemptNumber { get; init; }
}
