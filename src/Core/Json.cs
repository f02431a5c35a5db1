/*
 * Reads values out of the relay's and the pages' JSON messages without throwing on a missing or
 * mistyped property.
 */
using System.Text.Json;

namespace GallaNex.Core;

public static class Json
{
    /// <summary>The string property, or "" when it is absent or not a string.</summary>
    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";
}
