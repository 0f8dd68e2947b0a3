using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// First-run bootstrap. This suggests a stock item for each active menu item that has no
/// recipe yet, and on the way in guesses a couple of things from the menu: a beer comes in
/// a crate (or a tray when canned), a soda in a crate, a spirit in a carton.
///
/// This is a starting point and deliberately nothing more. The proprietor confirms the list,
/// corrects anything that's wrong, and the recipe screen stays where quantities or tots are
/// refined. What this saves is typing every drink one at a time to get the common case right.
/// </summary>
public sealed class StockFromMenu
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly MenuAccess _menu;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;

    public StockFromMenu(IJalnovoDb db, ICurrentSession session, MenuAccess menu, IAuditLog audit, IPosEvents events)
    {
        _db = db;
        _session = session;
        _menu = menu;
        _audit = audit;
        _events = events;
    }

    /// <summary>
    /// Active menu items that have no recipe, each with a guessed stock item. Items sold in
    /// tots and items that don't look like a bottle or can are not preselected. The list is
    /// reviewable before anything is created.
    /// </summary>
    public async Task<IReadOnlyList<StockSuggestion>> Suggestions(CancellationToken ct)
    {
        await _menu.RequireEdit(ct);
        var withRecipe = await _db.RecipeLines.AsNoTracking().Select(r => r.MenuItemId).Distinct().ToListAsync(ct);
        var stock = await _db.StockItems.AsNoTracking().ToListAsync(ct);
        var categories = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Only active items with no recipe line are offered, so running this again after a recipe
        // is saved never suggests that item twice.
        var items = await _db.MenuItems.AsNoTracking().Where(i => i.Active && !withRecipe.Contains(i.Id)).OrderBy(i => i.Name).ToListAsync(ct);
        return items.Select(i =>
        {
            // A menu item whose category is missing gets an empty category name, so only its own
            // name drives the guesses below.
            var category = categories.GetValueOrDefault(i.CategoryId, "");
            var kind = Kind(i.Name, category);
            // A stock item with the same name, ignoring case, is offered for reuse rather than
            // creating a duplicate.
            var existing = stock.FirstOrDefault(s => string.Equals(s.Name, i.Name, StringComparison.OrdinalIgnoreCase));
            var (pack, factor) = Pack(kind, i.Name);
            var tot = IsTot(i.Name, category);
            // Tots come first: a spirit sold in tots still gets a category guess but is not
            // preselected, because one bottle per sale would be wrong.
            string? note = tot ? "Sold in tots: set its recipe on the recipe screen (25 ml of the bottle)." : kind is null ? "Not a bottle or can: set its recipe later if it uses stock." : null;
            // The unit follows the name alone: any name containing "can" becomes a can, everything
            // else a bottle.
            return new StockSuggestion(i.Id, i.Name, category, i.Name, (kind ?? StockCategory.Other).ToString(), (IsCan(i.Name) ? StockUnit.Can : StockUnit.Bottle).ToString(), pack, factor, existing?.Id, !tot && kind is not null, note);
        }).ToList();
    }

    /// <summary>One transaction for the lot, so a failure part way leaves nothing half-created.</summary>
    public async Task<int> Create(CreateFromMenuRequest r, CancellationToken ct)
    {
        await _menu.RequireEdit(ct);
        _session.RequireUser();
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var stock = await _db.StockItems.ToListAsync(ct);
        var created = 0;
        // A null list creates nothing but still writes the audit record and publishes the event.
        foreach (var s in r.Items ?? [])
        {
            if (!await _db.MenuItems.AnyAsync(i => i.Id == s.MenuItemId, ct)) continue;
            // Checked again here because a recipe may have been saved between the suggestions and
            // the confirm.
            if (await _db.RecipeLines.AnyAsync(x => x.MenuItemId == s.MenuItemId, ct)) continue; // a recipe already handles it
            var name = MenuAccess.ValidName(s.StockItemName, 2, 80, "stock item");
            if (!Enum.TryParse<StockCategory>(s.StockCategory, out var category)) category = StockCategory.Other;
            if (!Enum.TryParse<StockUnit>(s.BaseUnit, out var unit)) unit = StockUnit.Bottle;
            // An explicit existing id wins; otherwise a name match reuses an item created earlier
            // in this same loop, so two drinks with one stock name share a single item.
            var item = stock.FirstOrDefault(x => s.ExistingStockItemId is { } id && x.Id == id) ?? stock.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                item = new StockItem { Name = name, Category = category, BaseUnit = unit };
                // A pack of one or less adds nothing over the base unit, so only a factor above
                // one is stored.
                if (!string.IsNullOrEmpty(s.PackName) && s.PackFactor is > 1)
                    item.Packs.Add(new StockPack(s.PackName!.Trim().ToLowerInvariant(), s.PackFactor!.Value));
                _db.StockItems.Add(item);
                stock.Add(item);
                created++;
            }
            // Each drink uses one base unit per sale, e.g. one bottle, whatever the pack size.
            _db.RecipeLines.Add(new RecipeLine { MenuItemId = s.MenuItemId, StockItemId = item.Id, Quantity = 1, Unit = item.BaseUnitName, BaseQuantity = 1, SortOrder = 10 });
        }
        // The recipe count is the requested count, including entries skipped above.
        _audit.Write(new AuditRecord("stock.item_changed", nameof(StockItem), null, null, new { Detail = $"From the menu: {created} stock items, {r.Items?.Count ?? 0} recipes" }));
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Published only after commit, so listeners never see items that were rolled back.
        await StockEvents.Publish(_events, "items", ct);
        return created;
    }

    /// <summary>
    /// This is a substring match, so any name containing "tot", "shot" or "double" anywhere counts
    /// as sold in tots.
    /// </summary>
    private static bool IsTot(string name, string category) => $"{name} {category}".Contains("tot", StringComparison.OrdinalIgnoreCase) || name.Contains("shot", StringComparison.OrdinalIgnoreCase) || name.Contains("double", StringComparison.OrdinalIgnoreCase);
    private static bool IsCan(string name) => name.Contains("can", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Word match on the item and category names, beer first, then soda, then spirits.
    /// Kept deliberately small: anything not matched gets no category guess.
    /// </summary>
    private static StockCategory? Kind(string name, string category)
    {
        var n = $"{name} {category}".ToLowerInvariant();
        // Substring tests on the joined names: a category named "Beers" marks every item in it as
        // beer, and order decides ties, so a "Rum & Coke" reads as soda.
        if (new[] { "beer", "lager", "cider", "stout", "guinness", "guiness", "tusker", "pilsner", "smooth" }.Any(n.Contains)) return StockCategory.Beer;
        if (new[] { "soda", "soft", "water", "juice", "energy", "coke", "fanta", "sprite" }.Any(n.Contains)) return StockCategory.SoftDrinks;
        // A size such as "750ml" or "750 ml" in the name is taken as a spirit bottle.
        if (new[] { "spirit", "whisky", "whiskey", "vodka", "gin", "rum", "brandy", "liqueur" }.Any(n.Contains) || Regex.IsMatch(n, @"\d+\s?ml")) return StockCategory.Spirits;
        return null;
    }

    /// <summary>
    /// Cans of beer come 24 to a tray, bottles 25 to a crate; anything unguessed gets no pack.
    /// </summary>
    private static (string? Pack, decimal? Factor) Pack(StockCategory? kind, string name) => kind switch
    {
        StockCategory.Beer => IsCan(name) ? ("tray", 24) : ("crate", 25),
        StockCategory.SoftDrinks => ("crate", 24),
        StockCategory.Spirits => ("carton", 12),
        _ => (null, null),
    };
}
