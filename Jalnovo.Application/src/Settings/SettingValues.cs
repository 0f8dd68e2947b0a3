using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalnovo.Application.Settings;

/// <summary>
/// Reads one setting per key, and every accessor throws KeyNotFoundException for a key that is
/// absent; only String turns a JSON null into an empty string.
/// </summary>
public sealed class SettingValues
{
    private readonly IReadOnlyDictionary<string, JsonNode?> _values;

    public SettingValues(IReadOnlyDictionary<string, JsonNode?> values) =>
        _values = values;

    /// <summary>
    /// Every setting by key.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode?> All => _values;

    public JsonNode? this[string key] => _values[key];

    /// <summary>
    /// The null-forgiving operator means a JSON null here fails at run time rather than yielding a
    /// default.
    /// </summary>
    public bool Bool(string key) => _values[key]!.GetValue<bool>();

    public int Int(string key) => _values[key]!.GetValue<int>();

    public decimal Decimal(string key) => _values[key]!.GetValue<decimal>();

    public string String(string key) => _values[key]?.GetValue<string>() ?? "";

    public IReadOnlyList<int> IntList(string key) =>
        _values[key]!.AsArray().Select(n => n!.GetValue<int>()).ToList();

    /// <summary>
    /// Parsing is case-sensitive and fails on an empty string, so a null setting cannot map to an
    /// enum.
    /// </summary>
    public TEnum Enum<TEnum>(string key) where TEnum : struct, Enum => System.Enum.Parse<TEnum>(String(key));

    /// <summary>
    /// A new SettingValues with the given key-to-JSON-node changes applied — unknown keys
    /// included. Nodes are stored COPIED because JsonNode instances cannot be shared between
    /// parents.
    /// </summary>
    public SettingValues With(IReadOnlyDictionary<string, JsonNode?> changes)
    {
        // Ordinal comparison applies to the merged copy whatever comparer the source dictionary
        // used.
        var merged = _values.ToDictionary(
            v => v.Key,
            v => (JsonNode?)v.Value?.DeepClone(),
            StringComparer.Ordinal);
        // A later change for the same key replaces the earlier value; a null node stores JSON
        // null, not a removal.
        foreach (var (key, node) in changes)
            merged[key] = node?.DeepClone();
        return new SettingValues(merged);
    }

    /// <summary>
    /// Whether two setting values are DEEP-EQUAL as JSON values.
    /// </summary>
    public static bool Same(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);
}
