using System.Text.Json;
using System.Text.Json.Nodes;
using Jalnovo.Application.Common;

namespace Jalnovo.Application.Settings;

/// <summary>The settings as the editor shows them, and the check every save of raw values goes through.</summary>
public static class SettingsView
{
    /// <summary>Where the admin site fetches the printable logo.</summary>
    public const string LogoPrintUrl = "/api/admin/settings/logo/print.png";

    /// <summary>Every section with its settings; the logo travels on its own, never in the map.</summary>
    public static SettingsDto Of(long version, SettingValues values, Guid? logoFileId) => new(
        version,
        SettingsRegistry.SectionTitles.Select(s => new SettingsSectionDto(s.Id, s.Title,
            SettingsRegistry.All.Where(d => d.Section == s.Id && d.Key != SettingsRegistry.BusinessLogo)
                .Select(d => new SettingEntryDto(d.Key, d.Type.ToString(), d.Label, d.Help, values[d.Key]?.DeepClone(),
                    d.Default?.DeepClone(), d.Min, d.Max, d.Allowed, d.ReloadsTerminals, d.MaxLength, d.Required, d.Rule, d.Editable))
                .ToList())).ToList(),
        logoFileId,
        logoFileId is null ? null : LogoPrintUrl);

    /// <summary>Checks raw values key by key and returns them cleaned; every refusal comes back at once,
    /// under its key.</summary>
    public static IReadOnlyDictionary<string, JsonNode?> Check(IReadOnlyDictionary<string, JsonElement>? values)
    {
        var clean = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in values ?? new Dictionary<string, JsonElement>())
        {
            var d = SettingsRegistry.Find(key);
            if (d is null) errors[key] = "Unknown setting.";
            else if (!d.Editable) errors[key] = "This setting can't be changed here.";
            else if (SettingsRegistry.Normalize(d, value, out var node) is { } error) errors[key] = error;
            else clean[key] = node;
        }
        if (errors.Count > 0) throw new FieldErrorsException(errors);
        return clean;
    }
}
