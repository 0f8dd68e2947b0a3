using System.Text.Json;

using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Settings;

/// <summary>The counting and cash-control settings, decoded with the registry defaults.</summary>
public sealed record CashSettings(decimal DefaultFloat, IReadOnlyList<int> Denominations, bool BlindCount)
{
    /// <summary>Kenyan note values.</summary>
    public static readonly IReadOnlyList<int> KenyanNotes = [1000, 500, 200, 100, 50];

    /// <summary>Reads a resolved settings dictionary, filling anything absent from the defaults.</summary>
    public static CashSettings From(SettingValues v) => new(
        v.Decimal("cash.defaultFloat"),
        v.IntList("cash.denominations"),
        v.Bool("cashup.blind"));

    /// <summary>Reads a raw settings JSON blob.</summary>
    public static CashSettings From(string otherJson) => From(SettingsRegistry.Read(new Domain.Settings.BusinessSettings { OtherJson = otherJson ?? "" }));

    /// <summary>
    /// Goes through the registry so keys absent from stored settings take the registry defaults.
    /// </summary>
    public static async Task<CashSettings> Load(IJalnovoDb db, CancellationToken ct) => From(await SettingsRegistry.Load(db, ct));

    /// <summary>The defaults alone.</summary>
    public static readonly CashSettings Default = From(SettingsRegistry.Read(null));
}
