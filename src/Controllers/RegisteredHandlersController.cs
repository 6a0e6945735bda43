/*
 * Lists the form action handlers in the registry, each with a display name for people choosing
 * one. The names are shown in key order. List takes a snapshot of the registry's key-to-type pairs
 * and sends each pair through Map. Map uses the FormActionHandlerAttribute values on the type when
 * present. If the attribute has no usable display name, DeriveDisplayName builds one from the type
 * name.
 */
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Runtime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MelnoLia.DynamicForms.Controllers;

[ApiController]
[Authorize]
[Route("api/dynamicforms/handlers")]
public sealed class RegisteredHandlersController : ControllerBase
{
    // Split a PascalCase identifier into space-separated words at the standard boundaries: lowercase
    // -> uppercase ("SendEmail" -> "Send Email") and uppercase -> Uppercase-lowercase run so consecutive
    // capitals ("HTTPRequest" -> "HTTP Request") split the way an admin reading the system would expect.
    private static readonly Regex PascalCaseBoundary = new("(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

    private readonly FormActionHandlerRegistry _registry;

    public RegisteredHandlersController(FormActionHandlerRegistry registry)
    {
        _registry = registry;
    }

    [HttpGet]
    public ActionResult<IReadOnlyList<RegisteredHandlerDto>> List()
    {
        var result = _registry.Snapshot()
            .Select(kv => Map(kv.Key, kv.Value))
            .OrderBy(d => d.Key, StringComparer.Ordinal)
            .ToList();
        return Ok(result);
    }

    /// <summary>
    /// A DisplayName that is null, empty or only whitespace does not count, so the name then comes
    /// from the type. ConfigSchemaHint is passed through as is and stays null when the type has no
    /// attribute.
    /// </summary>
    private static RegisteredHandlerDto Map(string key, Type implementationType)
    {
        var attr = implementationType.GetCustomAttribute<FormActionHandlerAttribute>();
        return new RegisteredHandlerDto
        {
            Key = key,
            DisplayName = !string.IsNullOrWhiteSpace(attr?.DisplayName) ? attr!.DisplayName! : DeriveDisplayName(implementationType.Name),
            ConfigSchemaHint = attr?.ConfigSchemaHint
        };
    }

    /// <summary>
    /// Example: "SendEmailHandler" loses its "Handler" suffix to become "SendEmail", and the regex
    /// turns that into "Send Email".
    /// </summary>
    private static string DeriveDisplayName(string typeName)
    {
        var stripped = typeName.EndsWith("Handler", StringComparison.Ordinal)
            ? typeName[..^"Handler".Length]
            : typeName;

        // A type named exactly "Handler" strips to an empty string, so the full type name is
        // returned rather than a blank label.
        if (string.IsNullOrEmpty(stripped))
        {
            return typeName;
        }

        return PascalCaseBoundary.Replace(stripped, " ");
    }
}
