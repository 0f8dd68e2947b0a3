/*
 * Defines the data shapes passed in and out when stock is counted: a request to start a count at a
 * location, per-item entered quantities, and result lines pairing counted and expected amounts.
 */
using Jalnovo.Domain;
using Jalnovo.Domain.Stock;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Stock;

/// <summary>
/// ItemIds may be null, so a request can leave out an item list.
/// </summary>
public sealed record StartCountRequest(
    Guid LocationId,
    StockCountKind Kind,
    bool IsOpening,
    List<Guid>? ItemIds);

public sealed record CountEntry(
    Guid StockItemId,
    Dictionary<string, decimal> Entered,
    decimal? UnitCost);

public sealed record EnterCountsRequest(List<CountEntry> Lines);

public sealed record CountUnitDto(string Name, decimal Factor);

public sealed record CountLineDto(
    Guid StockItemId,
    string StockItem,
    string BaseUnit,
    IReadOnlyList<CountUnitDto> Units,
    IReadOnlyDictionary<string, decimal> Entered,
    decimal? Counted,
    string CountedText,
    decimal? Expected,
    string ExpectedText,
    decimal? Difference,
    decimal? Value,
    decimal? UnitCost);
