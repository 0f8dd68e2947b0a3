using System.Text.Json.Nodes;

namespace Jalnovo.Application.Settings;

/// <summary>
/// One runtime-settable config knob, declared up front so the settings API, the
/// admin UI and the resolver all read from the same place.
/// </summary>
/// <param name="Key">Dotted config path, e.g. "Payments:Safaricom:MaxPaymentAmount".</param>
/// <param name="Type">The value shape, see <see cref="SettingType"/>.</param>
/// <param name="Default">
/// The last-resort value, used only when neither an override nor an appsettings
/// value supplies one. Null means "no default".
/// </param>
/// <param name="Section">UI / API grouping ("General", "Payments", "Security", ...).</param>
/// <param name="Label">Short human-readable name shown in the UI.</param>
/// <param name="Help">One-line hint shown under the control.</param>
/// <param name="Min">Optional numeric lower bound.</param>
/// <param name="Max">Optional numeric upper bound.</param>
/// <param name="Allowed">Optional closed set of allowed strings.</param>
/// <param name="ReloadsTerminals">
/// When true, a change to this knob should hot-reload the terminals.
/// </param>
/// <param name="MaxLength">
/// Upper bound on a string value's length (0 = unbounded).
/// </param>
/// <param name="Required">Marks a value that must not be cleared.</param>
/// <param name="Rule">Optional identifier of an extra validation rule for the value.</param>
/// <param name="Editable">Whether a change to this knob is accepted at all.</param>
public sealed record SettingDefinition(
    string Key,
    SettingType Type,
    JsonNode? Default,
    string Section,
    string Label,
    string Help,
    decimal? Min = null,
    decimal? Max = null,
    IReadOnlyList<string>? Allowed = null,
    bool ReloadsTerminals = true,
    int MaxLength = 0,
    bool Required = false,
    int? Rule = null,
    bool Editable = true);
