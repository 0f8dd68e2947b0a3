/*
 * Reads and replaces a menu item's recipe of stock ingredients, and reports the recipe's cost and
 * margin. Save checks the submitted lines against stock items, swaps out all of the item's
 * existing recipe lines, writes an audit record with before and after, publishes a "recipes"
 * event, and then rebuilds the view from the database. Get and Save both return through View,
 * which costs each line from its base quantity and the stock item's average cost, then derives the
 * net price and margin from the default price list.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>Builds and maintains a menu item's recipe.</summary>
public sealed class RecipeCommands
{
    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;
    private readonly IApprovalTokenSource approval;
    private readonly StockAccess access;
    private readonly IAuditLog audit;
    private readonly IPosEvents events;

    public RecipeCommands(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IApprovalTokenSource approval, StockAccess access, IAuditLog audit, IPosEvents events)
    {
        this.db = db;
        this.session = session;
        this.permissions = permissions;
        this.approval = approval;
        this.access = access;
        this.audit = audit;
        this.events = events;
    }

    /// <summary>Every active menu item, flagged for whether it already has a recipe.</summary>
    public async Task<IReadOnlyList<RecipeMenuItem>> MenuItems(CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        // Ids of menu items with at least one recipe line, loaded once into a set so each item's
        // flag is a hash lookup.
        var withRecipe = (await db.RecipeLines.Select(r => r.MenuItemId).Distinct().ToListAsync(ct)).ToHashSet();
        var items = await db.MenuItems.AsNoTracking().Include(m => m.Category).Where(m => m.Active).OrderBy(m => m.Name).ToListAsync(ct);
        return items.Select(m => new RecipeMenuItem(m.Id, m.Name, m.Category?.Name ?? "", withRecipe.Contains(m.Id))).ToList();
    }

    public async Task<RecipeDto> Get(Guid menuItemId, CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        return await View(menuItemId, ct);
    }

    public async Task<RecipeDto> Save(Guid menuItemId, SaveRecipeRequest r, CancellationToken ct)
    {
        // The grant's approver id is what the audit record stores.
        var grant = await permissions.Require(session.RequireUser(), "menu.edit", approval.ApprovalToken, ct);
        var menu = await db.MenuItems.AsNoTracking().FirstOrDefaultAsync(m => m.Id == menuItemId, ct)
            ?? throw new NotFoundException("Menu item not found.");

        var lines = r.Lines ?? [];
        var ids = lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        // The ids are already distinct, so any count mismatch means a stock item was submitted
        // twice.
        if (ids.Count != lines.Count) throw new DomainException("Each stock item can be in the recipe once.");

        var existing = await db.RecipeLines.Where(l => l.MenuItemId == menuItemId).ToListAsync(ct);
        // Captured before the removal so the audit record can show the old recipe.
        var before = existing.Select(l => new { l.StockItemId, l.Quantity, l.Unit }).ToList();
        // The old lines are removed and the new ones added, but nothing is written until
        // SaveChangesAsync, so a validation throw in the loop stores no partial recipe.
        db.RecipeLines.RemoveRange(existing);

        // The sort value grows by 10 before each assignment, so lines get 10, 20, 30 and so on in
        // submitted order.
        var sort = 0;
        foreach (var line in lines)
        {
            // An id missing from the loaded dictionary means no stock item with that id was found.
            if (!items.TryGetValue(line.StockItemId, out var item)) throw new DomainException("That stock item no longer exists.");
            if (line.Quantity <= 0) throw new DomainException("Enter how much " + item.Name + " each sale uses.");
            // A blank unit falls back to the item's base unit; BaseQuantity converts into base
            // units, so 2 of a unit with factor 1000 stores 2000.
            var unit = string.IsNullOrWhiteSpace(line.Unit) ? item.BaseUnitName : line.Unit.Trim();
            var factor = item.FactorOf(unit);
            db.RecipeLines.Add(new RecipeLine
            {
                MenuItemId = menuItemId,
                StockItemId = item.Id,
                Quantity = line.Quantity,
                Unit = unit,
                BaseQuantity = line.Quantity * factor,
                SortOrder = sort += 10
            });
        }

        audit.Write(new AuditRecord("stock.recipe_changed", "MenuItem", menuItemId.ToString(),
            new { menu.Name, Lines = before },
            new { menu.Name, Lines = lines.Select(l => new { l.StockItemId, l.Quantity, l.Unit }) }, grant.ApprovedByUserId));

        // One save commits the deletions and insertions together.
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "recipes", ct);
        return await View(menuItemId, ct);
    }

    private async Task<RecipeDto> View(Guid menuItemId, CancellationToken ct)
    {
        var menu = await db.MenuItems.AsNoTracking().Include(m => m.Prices).ThenInclude(p => p.PriceList)
            .FirstOrDefaultAsync(m => m.Id == menuItemId, ct) ?? throw new NotFoundException("Menu item not found.");

        var lines = await db.RecipeLines.AsNoTracking().Where(l => l.MenuItemId == menuItemId).OrderBy(l => l.SortOrder).ToListAsync(ct);
        var ids = lines.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Line cost is base quantity times average cost, left unrounded here.
        var views = lines.Select(l => new RecipeLineDto(l.StockItemId, items[l.StockItemId].Name, l.Quantity, l.Unit,
            items[l.StockItemId].UnitNames.ToList(), l.BaseQuantity * items[l.StockItemId].AverageCost)).ToList();

        // The total rounds the sum of unrounded line costs, while line costs are rounded
        // separately at the end, so the shown lines may not add up exactly to the total.
        var cost = MoneyMath.Round(views.Sum(l => l.Cost));
        // Only a price on the default price list counts; without one, price, net and margin stay
        // null.
        var price = menu.Prices.FirstOrDefault(p => p.PriceList?.IsDefault == true)?.Price;
        var settings = await SettingsRegistry.Load(db, ct);
        var vatRate = settings.Decimal("business.vatRate");

        decimal? margin = null, net = null;
        if (price is > 0)
        {
            net = price.Value - VatCalculator.VatIncluded(price.Value, menu.EffectiveVatRate(vatRate));
            // Margin is a percentage of the net price, to one decimal: net 10 and cost 4 give
            // 60.0; a net price of zero or less gives no margin.
            margin = net > 0 ? decimal.Round((net.Value - cost) / net.Value * 100, 1) : null;
        }
        return new RecipeDto(menu.Id, menu.Name, views.Select(l => l with { Cost = MoneyMath.Round(l.Cost) }).ToList(), cost, price, margin, net);
    }
}
