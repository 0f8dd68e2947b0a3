namespace Jalnovo.Application.Menu;

/// <summary>One pick‑list row: the field's key, and the label an import
/// screen shows for it.</summary>
public sealed record ImportFieldChoice(string Field, string Label);

/// <summary>Column mapping and switches for a menu import.</summary>
public sealed record ImportOptions(
    IReadOnlyList<string> Mapping,
    bool UpdateExisting = true,
    bool DeactivateMissing = false,
    bool SkipErrors = false);
