/*
 * Immutable positional records holding stock locations, packs, per-location levels, item rows and
 * menu item names; they compute nothing, and generated equality compares each field, but the lists
 * compare by reference.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Stock;

public sealed record StockLocationDto(
    Guid Id,
    string Name,
    bool Active);

public sealed record StockPackDto(
    string Name,
    decimal Factor);

public sealed record StockLevelDto(
    Guid LocationId,
    decimal OnHand,
    string OnHandText,
    decimal? ReorderLevel);

/// <summary>
/// Value, BelowReorder and Negative are kept exactly as passed; nothing here derives them from
/// OnHand.
/// </summary>
public sealed record StockItemRow(
    Guid Id,
    string Name,
    string Category,
    string BaseUnit,
    IReadOnlyList<StockPackDto> Packs,
    bool Active,
    decimal OnHand,
    string OnHandText,
    decimal? ReorderLevel,
    decimal AverageCost,
    decimal Value,
    bool BelowReorder,
    bool Negative,
    bool HasMovements,
    IReadOnlyList<StockLevelDto> Levels,
    long RowVersion);

public sealed record NoRecipeItem(
    Guid MenuItemId,
    string Name);
