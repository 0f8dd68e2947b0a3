using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Common;

/// <summary>
/// Serializes to a JSON text column — barcodes, modifiers, servings,
/// extra tax lines, print payloads. One shared option set so nothing disagrees.
/// </summary>
public static class Json
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums are stored as their
    /// names, so renaming an enum member breaks stored JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);
}
