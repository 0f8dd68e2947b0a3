/*
 * Immutable records that carry stock data: an overview, movement entries, an item save request and
 * recipe lines.
 */
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// TotalValue and CanEdit are supplied by whoever builds this record; nothing here derives them
/// from Items.
/// </summary>
public sealed record StockOverviewDto(
    IReadOnlyList<StockLocationDto> Locations,
    IReadOnlyList<StockItemRow> Items,
    IReadOnlyList<NoRecipeItem> NoRecipe,
    decimal TotalValue,
    bool CanEdit);

/// <summary>
/// Quantity holds the number and QuantityText a separate text form; the record does not tie them
/// together.
/// </summary>
public sealed record StockMovementDto(
    DateTimeOffset At,
    string Kind,
    decimal Quantity,
    string QuantityText,
    string Location,
    string User,
    string Reference,
    decimal UnitCost);

/// <summary>
/// ReorderLevels values are nullable, so a key can be present with no level.
/// </summary>
public sealed record SaveStockItemRequest(
    string Name,
    StockCategory Category,
    StockUnit BaseUnit,
    List<StockPackDto> Packs,
    bool Active,
    Dictionary<Guid, decimal?> ReorderLevels,
    long? RowVersion);

/// <summary>One row of a recipe.</summary>
public sealed record RecipeLineDto(
    Guid StockItemId,
    string StockItem,
    decimal Quantity,
    string Unit,
    IReadOnlyList<string> Units,
    decimal Cost);
