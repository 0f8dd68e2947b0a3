using System.Globalization;
using System.Text.Json;
using Jalnovo.Application.Common;

namespace Jalnovo.Application.Cash;

/// <summary>
/// A drawer count: how many of each note (keyed by the note's value in invariant text, "1000"), the coins
/// as one sum, or just a total when nothing was counted note by note.
/// </summary>
public sealed record CashCount(IReadOnlyDictionary<string, int>? Notes, decimal? Coins, decimal? Total)
{
    /// <summary>What the count comes to; only the given <paramref name="denominations"/> are read from the notes.</summary>
    public decimal Amount(IReadOnlyList<int> denominations) =>
        Notes is null && Coins is null
            ? Total ?? 0
            : denominations.Sum(d => d * (decimal)(Notes?.GetValueOrDefault(d.ToString(CultureInfo.InvariantCulture)) ?? 0))
              + (Coins ?? 0);

    /// <summary>The count as stored on the shift; null when nothing was counted.</summary>
    public string? ToJson() => Notes is null && Coins is null && Total is null ? null : Json.Serialize(this);

    /// <summary>Reads a stored count back; an empty count for none.</summary>
    public static CashCount Parse(string? json) =>
        (string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<CashCount>(json, Json.Options)) ?? new(null, null, null);
}

public sealed record OpenShiftRequest(CashCount? Float);

public sealed record CountShiftRequest(CashCount? Count, string? Note);

public sealed record DrawerMovementRequest(decimal Amount, Guid? CategoryId, string? Note);

/// <summary>One pay-out or drop as the shift view lists it.</summary>
public sealed record DrawerMovementDto(
    Guid Id, string Kind, decimal Amount, string? Category, string? Note, string By, DateTimeOffset At);

/// <summary>The cash one waiter brought to this shift, and their tickets still open.</summary>
public sealed record WaiterCashDto(Guid Id, string Name, decimal Cash, int OpenTickets);
