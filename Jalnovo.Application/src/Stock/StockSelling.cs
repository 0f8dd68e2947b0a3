using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Ledger;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// Makes served stock sold over the till. When a round is printed, the recipe is drawn off the location the selling terminal sells from,
/// and its cost is posted as cost of sales. A void reverses this. A line sold without a recipe leaves the books untouched.
/// A voided measure that was already poured is not returned to stock: its value is posted as stock loss instead.
/// </summary>
/// <remarks>Sale and void are one step each &mdash; <see cref="Sell"/> off the printed lines, <see cref="Void"/> off the printed <see cref="OrderLine"/>.
/// Each writes its stock movements and one balanced journal entry, or posts nothing. A movement always names the work period it happened in.</remarks>
public sealed class StockSelling(IJalnovoDb db, StockBook book, ILedgerPostingService ledger)
{
    /// <summary>The reference type a sale's stock movements point at: the sold order line.</summary>
    public const string SaleReference = "OrderLine";

    /// <summary>The journal source a sale's cost of sales entry posts under.</summary>
    public const string SaleSource = "StockSale";

    /// <summary>The journal source a void's reversing entry posts under.</summary>
    public const string VoidSource = "StockVoid";

    /// <summary>
    /// Draws the sold recipe off the location the selling terminal sells from, for a round printed there. Lines with no recipe &mdash; and a whole ticket of them
    /// &mdash; post nothing. The items' average costs are read once, before any movement, so the cost of sales does not depend on the draw order of its items.
    /// </summary>
    public async Task Sell(Ticket ticket, int printRound, IReadOnlyCollection<OrderLine> lines, Guid terminalId, Guid userId, Guid? workPeriodId, DateTimeOffset now, CancellationToken ct)
    {
        var locationId = await db.Terminals.Where(t => t.Id == terminalId).Select(t => t.SellsFromLocationId).FirstOrDefaultAsync(ct);
        // A terminal with no selling location draws nothing and posts nothing.
        if (locationId is not { } location || lines.Count == 0)
            return;

        // The recipes of the menu items the sold lines came off.
        var menuIds = lines.Select(l => l.MenuItemId).Distinct().ToList();
        var recipes = await db.RecipeLines.AsNoTracking().Where(r => menuIds.Contains(r.MenuItemId)).ToListAsync(ct);
        // Only lines with no recipe were sold, so there is nothing to draw or post.
        if (recipes.Count == 0) return;

        var itemIds = recipes.Select(r => r.StockItemId).Distinct().ToList();
        // Costs are read before the loop; movements may change an item's average cost, and a later
        // draw must not be priced at it.
        var costs = await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.AverageCost, ct);

        var value = 0m;
        // Every line's ingredients, in a fixed order, so the movements land the same way every time.
        var drawn = lines
            .SelectMany(line => recipes.Where(r => r.MenuItemId == line.MenuItemId)
                                       .Select(ingredient => (line, ingredient)))
            .OrderBy(m => m.ingredient.StockItemId).ThenBy(m => m.line.Id).ThenBy(m => m.ingredient.SortOrder);
        foreach (var (line, ingredient) in drawn)
        {
            // Quantity is negative because a sale draws stock out; recipe base quantity 0.05 on a
            // line of 3 moves -0.15.
            var moved = await book.Move(ingredient.StockItemId, location, quantity: -ingredient.BaseQuantity * line.Quantity,
                unitCost: costs[ingredient.StockItemId], StockMovementKind.Sale, referenceType: SaleReference, referenceId: line.Id,
                userId, workPeriodId, ct, lineQuantity: line.Quantity, at: now);
            // Moved value comes back negative for a draw, so subtracting it keeps the running cost
            // of sales positive.
            value -= moved.Value;
        }

        var amount = MoneyMath.Round(value, 2);
        // A round that rounds to zero cost, such as free-cost ingredients, posts no journal entry.
        if (amount <= 0m) return;
        await ledger.Post(new JournalEntryDraft(now, Memo: $"Cost of sales · #{ticket.Number} round {printRound}", SourceType: SaleSource,
            SourceId: $"{ticket.Id}:{printRound}", Lines:
        [
            JournalLineDraft.Dr("COST_OF_SALES", amount),
            JournalLineDraft.Cr("STOCK", amount)
        ], workPeriodId), ct);
    }

    /// <summary>
    /// Reverses what a sale posted for the voided part, found through <see cref="OrderLine.SaleLineId"/>. The sale's movements are read back, never re-derived
    /// from the recipe, so the reversal undoes exactly what was taken out, in proportion to the voided quantity, at the cost each movement was taken at and
    /// at the location recorded on it. Unless <paramref name="poured"/>, the stock is moved back and the value returned to stock; when poured, nothing is
    /// moved back and the value is posted as stock loss. Either way cost of sales is credited.
    /// </summary>
    public async Task Void(Ticket ticket, OrderLine part, bool poured, Guid userId, Guid? workPeriodId, DateTimeOffset now, CancellationToken ct)
    {
        var sales = await db.StockMovements.AsNoTracking()
            .Where(m => m.Kind == StockMovementKind.Sale && m.ReferenceType == SaleReference && m.ReferenceId == part.SaleLineId).ToListAsync(ct);
        if (sales.Count == 0) return;

        var value = 0m;
        // Each sale movement with a line quantity is undone in proportion to the voided part.
        foreach (var sale in sales.Where(s => s.LineQuantity is > 0).OrderBy(s => s.StockItemId).ThenBy(s => s.LocationId))
        {
            // The sale moved a negative quantity for its whole line, so negating it and scaling by
            // the voided share gives a positive return: drawn -0.5 for a line of 4, voiding 1
            // returns 0.125.
            var undone = -sale.Quantity * part.Quantity / sale.LineQuantity!.Value;
            // Value uses the sale's own unit cost, not today's average, so the reversal matches
            // what was booked.
            value += undone * sale.UnitCost;
            // A poured measure is gone, so its stock stays out and only the ledger side changes.
            if (!poured)
                await book.Move(sale.StockItemId, sale.LocationId, quantity: undone, unitCost: sale.UnitCost, StockMovementKind.VoidReturn,
                    referenceType: SaleReference, referenceId: part.Id, userId, workPeriodId, ct, at: now);
        }
        var amount = MoneyMath.Round(value, 2);
        // Nothing to reverse in value means no entry, matching a sale that posted nothing.
        if (amount <= 0m) return;

        // Returned stock restores the stock account; a pour moves its value to loss instead, while
        // cost of sales is credited either way.
        var debit = poured ? "STOCK_LOSS" : "STOCK";
        await ledger.Post(new JournalEntryDraft(now,
            Memo: poured ? $"Voided pour · #{ticket.Number} · {part.Name}" : $"Void returned to stock · #{ticket.Number} · {part.Name}",
            SourceType: VoidSource, SourceId: part.Id.ToString(), Lines:
        [
            JournalLineDraft.Dr(debit, amount),
            JournalLineDraft.Cr("COST_OF_SALES", amount)
        ], workPeriodId), ct);
    }
}
