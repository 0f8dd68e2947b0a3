using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Stock;

/// <summary>Full recipe for a menu item, including per-line component detail.</summary>
public sealed record RecipeDto(
    Guid MenuItemId,
    string MenuItem,
    IReadOnlyList<RecipeLineDto> Lines,
    decimal CostPerSale,
    decimal? Price,
    decimal? MarginPercent,
    decimal? PriceWithoutVat = null);

/// <summary>A single component line in a recipe.</summary>
public sealed record SaveRecipeLine(Guid StockItemId, decimal Quantity, string Unit);

/// <summary>Request to save the lines of a recipe.</summary>
public sealed record SaveRecipeRequest(List<SaveRecipeLine> Lines);

/// <summary>Menu item with its recipe status.</summary>
public sealed record RecipeMenuItem(Guid Id, string Name, string Category, bool HasRecipe);
