/*
 * Immutable records carrying a versioned settings snapshot: titled sections of entries plus logo
 * references, where each entry holds its current value with the limits and flags that govern
 * editing it.
 */
using System.Text.Json.Nodes;

namespace Jalnovo.Application.Settings;

public sealed record SettingsDto(
    long Version,
    IReadOnlyList<SettingsSectionDto> Sections,
    Guid? LogoFileId,
    string? LogoPrintUrl);

public sealed record SettingsSectionDto(
    string Key,
    string Title,
    IReadOnlyList<SettingEntryDto> Entries);

/// <summary>
/// Value and Default are JsonNode, so this one record shape can hold a value of any JSON form,
/// whatever Type names.
/// </summary>
public sealed record SettingEntryDto(
    string Key,
    string Type,
    string Label,
    string? Help,
    JsonNode? Value,
    JsonNode? Default,
    decimal? Min, decimal? Max,
    IReadOnlyList<string>? Allowed,
    bool ReloadsTerminals,
    int MaxLength,
    bool Required,
    int? Rule,
    bool Editable);
