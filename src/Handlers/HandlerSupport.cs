using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// Config parsing and <c>{{key}}</c> placeholder rendering shared by the bundled handlers.
/// </summary>
public static class HandlerSupport
{
    private static readonly JsonSerializerOptions ConfigJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex Placeholder = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Reads an action's config JSON; property names match case-insensitively. Blank or malformed
    /// JSON gives null, which the handlers report as a config error.
    /// </summary>
    public static T? DeserialiseConfig<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, ConfigJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a submission's metadata for a handler to add its keys to, keeping every other entry
    /// as it was stored. Blank, malformed or non-object metadata gives an empty object.
    /// </summary>
    public static JsonObject ParseMetadataObject(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return new JsonObject();
        }

        try
        {
            return JsonNode.Parse(metadataJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Replaces each <c>{{key}}</c> with the submission's value for that key; an unknown key gives
    /// empty text, and so does a null template.
    /// </summary>
    public static string Interpolate(string? template, IReadOnlyDictionary<string, string?> values)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        return Placeholder.Replace(
            template,
            m => values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? string.Empty : string.Empty);
    }

    /// <summary>Renders each template with <see cref="Interpolate"/>; null gives an empty list.</summary>
    public static List<string> InterpolateAll(IEnumerable<string>? templates, IReadOnlyDictionary<string, string?> values) =>
        templates?.Select(t => Interpolate(t, values)).ToList() ?? new List<string>();
}
