/*
 * Builds the sales-by-item report from the sale lines of the chosen periods, after narrowing them
 * by terminal, user and category. Lines are grouped per menu item, with cost, profit, gift and
 * void counts added, and the rows are then grouped into categories with per-category and grand
 * totals. Cost and profit come only from items that have a recipe, and margins are worked out over
 * those items alone.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Reports;

/// <summary>Sales by menu item: the proof of profitability.</summary>
public sealed class SalesByItemReport : ReportBase
{
    /// <summary>
    /// The filter keys listed here are the ones Run reads: category, terminal and user from
    /// Filters, and includeOpen through c.IncludeOpen.
    /// </summary>
    public override ReportDefinition Definition { get; } = new(
        "sales-by-item",
        "Sales by item",
        "reports.all",
        ["category", "terminal", "user", "includeOpen"]);

    private static readonly IReadOnlyList<ReportColumn> Columns =
    [
        new("item", "Item", ColumnType.Text),
        new("qty", "Qty", ColumnType.Quantity),
        new("gross", "Gross", ColumnType.Money),
        new("discount", "Discount", ColumnType.Money),
        new("net", "Net of VAT", ColumnType.Money),
        new("vat", "VAT", ColumnType.Money),
        new("cost", "Cost of sales", ColumnType.Money),
        new("profit", "Gross profit", ColumnType.Money),
        new("margin", "Margin", ColumnType.Percent),
        new("gifts", "Gifts", ColumnType.Quantity),
        new("voids", "Voids", ColumnType.Quantity),
    ];

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var lines = SalesQuery.Lines(c.Db, c.Period.PeriodIds, c.IncludeOpen);
        if (f.TerminalId is { } terminal) lines = lines.Where(l => l.AddedTerminalId == terminal);
        if (f.UserId is { } user) lines = lines.Where(l => l.AddedByUserId == user);
        // Lines without a menu item can never match this subquery, so a category filter drops
        // ad-hoc lines.
        if (f.CategoryId is { } category)
            lines = lines.Where(l => c.Db.MenuItems.Any(m => m.Id == l.MenuItemId && m.CategoryId == category));

        // The filtered query is run here for the rows, and the same query is passed again below
        // for costing.
        var all = await lines.ToListAsync(ct);
        // Cost per line; an item's cost only counts when it has a recipe.
        var costs = await SalesQuery.CostPerLine(c.Db, lines, ct);

        // Which items have a recipe at all: cost only counts when the menu item has one.
        var items = await c.Db.MenuItems.AsNoTracking()
            .Select(m => new { m.Id, m.CategoryId, HasRecipe = c.Db.RecipeLines.Any(r => r.MenuItemId == m.Id) })
            .ToDictionaryAsync(x => x.Id, ct);
        var categories = await c.Db.Categories.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => (x.Name, x.SortOrder), ct);

        // Terminal and user filters are applied to voids in memory, matching the filters on the
        // sale lines.
        var voids = (await VoidQueries.ForPeriod(c, ct))
            .Where(v => (f.TerminalId is null || v.Terminal == f.TerminalId)
                        && (f.UserId is null || v.AddedBy == f.UserId))
            .ToList();

        (string Name, int SortOrder) CategoryOf(Guid? menuItem) =>
            menuItem is { } id && items.TryGetValue(id, out var it) && categories.TryGetValue(it.CategoryId, out var cat)
                ? cat : ("Other", int.MaxValue);

        // Linked lines group by menu item only, so renames stay in one row. Unlinked lines have no
        // item id, so they group by their own name.
        var rows = all.GroupBy(l => new { l.MenuItemId, Name = l.MenuItemId is null ? l.Name : "" })
            .Select(g =>
            {
                // Cost stays null unless the line's menu item is known and has a recipe. A null
                // cost later shows as "No recipe" rather than zero.
                var cost = items.TryGetValue(g.Key.MenuItemId ?? Guid.Empty, out var it) && it.HasRecipe
                    ? g.Sum(l => costs.GetValueOrDefault(l.LineId))
                    : (decimal?)null;
                var net = g.Sum(l => l.Net);
                // Example: net 100 and cost 30 give a profit of 70, which Margin turns into 70.0.
                var profit = cost is null ? null : (decimal?)net - cost;
                // Voids match on menu item. Equals compares the nullable ids, so null matches
                // null, and for unlinked groups the name must match as well.
                var voided = voids.Where(v => Equals(v.MenuItemId, g.Key.MenuItemId)
                                              && (g.Key.MenuItemId is not null || v.Name == g.Key.Name))
                                  .Sum(v => v.Quantity);
                return new
                {
                    Category = CategoryOf(g.Key.MenuItemId),
                    Name = g.OrderByDescending(l => l.AddedAt).First().Name,
                    Qty = g.Sum(l => l.Quantity),
                    Gross = g.Sum(l => l.Gross),
                    Discount = g.Sum(l => l.Discount),
                    Net = net,
                    Vat = g.Sum(l => l.Vat),
                    Cost = cost,
                    Profit = profit,
                    Gifts = g.Where(l => l.IsGift).Sum(l => l.Quantity),
                    Voids = voided,
                };
            })
            .ToList();

        // Categories sort by SortOrder and then by name. Items without a known category fall into
        // "Other" with int.MaxValue, so they sort last.
        var groups = rows
            .GroupBy(r => r.Category) // category order, then gross within it
            .OrderBy(g => g.Key.SortOrder)
            .ThenBy(g => g.Key.Name)
            .Select(g =>
            {
                var sorted = g.OrderByDescending(r => r.Gross).ThenBy(r => r.Name).ToList();
                // Cost, profit and the net used for margin cover only costed rows. Example: A has
                // net 100 and cost 40, and B has net 50 with no recipe. The margin is then 60/100
                // = 60.0, not 60/150.
                var groupCost = sorted.Where(r => r.Cost is not null).Sum(r => r.Cost!.Value);
                var groupProfit = sorted.Where(r => r.Cost is not null).Sum(r => r.Profit!.Value);
                var groupNet = sorted.Where(r => r.Cost is not null).Sum(r => r.Net);
                return new ReportGroup(g.Key.Name,
                    sorted.Select(r => ReportRow.Of(r.Name, r.Qty, r.Gross, r.Discount, r.Net, r.Vat,
                            (object?)r.Cost ?? "No recipe", r.Profit, Margin(r.Profit, r.Net),
                            r.Gifts, r.Voids))
                        .ToList(),
                    ReportRow.Of($"{g.Key.Name} total", sorted.Sum(r => r.Qty), sorted.Sum(r => r.Gross),
                        sorted.Sum(r => r.Discount), sorted.Sum(r => r.Net), sorted.Sum(r => r.Vat),
                        groupCost, groupProfit, Margin(groupProfit, groupNet),
                        sorted.Sum(r => r.Gifts), sorted.Sum(r => r.Voids)),
                    null, null, sorted.Sum(r => r.Gross - r.Discount));
            })
            .ToList();

        // The grand total uses the same rule, adding up cost and profit only from rows that have a
        // recipe.
        var costed = rows.Where(r => r.Cost is not null).Sum(r => r.Cost!.Value);
        var costedProfit = rows.Where(r => r.Cost is not null).Sum(r => r.Profit!.Value);
        var total = ReportRow.Of("Total", rows.Sum(r => r.Qty), rows.Sum(r => r.Gross), rows.Sum(r => r.Discount),
            rows.Sum(r => r.Net), rows.Sum(r => r.Vat), costed, costedProfit,
            Margin(costedProfit, rows.Where(r => r.Cost is not null).Sum(r => r.Net)),
            rows.Sum(r => r.Gifts), rows.Sum(r => r.Voids));

        // The count of uncosted rows drives the note. Example: 1 gives "1 item has", and 3 gives
        // "3 items have".
        var missing = rows.Count(r => r.Cost is null);
        var notes = new[]
        {
            await OpenNote(c, ct),
            missing == 0 ? null
                : $"{missing} item{(missing == 1 ? " has" : "s have")} no recipe: their cost of sales and profit are not in the totals",
            await SalesByUserReport.RoundingNote(c, ct),
        };
        return await Result(c,
            [new ReportTable(null, Columns, groups, total)],
            ct, notes);
    }

    // Margin as a percentage of net sales, to one decimal place; none without a profit or any sales.
    internal static object? Margin(decimal? profit, decimal net) =>
        profit is null || net == 0 ? null : MoneyMath.Round(profit.Value / net * 100, 1);
}
