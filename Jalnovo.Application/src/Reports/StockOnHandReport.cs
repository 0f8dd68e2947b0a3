/*
 * Builds a stock-on-hand report as at one business day. It sums stock movements before the end of
 * that day per item and location, prices each quantity at the item's average cost, and flags rows
 * below their reorder level or below zero. Quantities come from one grouped query, while items,
 * location names and reorder levels are loaded whole into dictionaries and joined in memory. For
 * today or a later day the stored average cost is used; an earlier day replays the movement
 * history through AveragesAsAt. Rows are grouped by category with value subtotals, then a grand
 * total and a count of flagged rows finish the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Money;
using Jalnovo.Application.Stock;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

public sealed class StockOnHandReport : ReportBase
{
    /// <summary>
    /// The report reads a single as-at day rather than a period; Run uses all four listed filters.
    /// </summary>
    public override ReportDefinition Definition { get; } =
        new("stock-on-hand", "Stock on hand", "reports.all",
            ["asAt", "location", "stockCategory", "onlyBelowReorder"], UsesPeriod: false);

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var today = BusinessDates.Of(c.Now, c.Zone);
        // With no as-at filter the report runs for today's business date. For an as-at day of the
        // 10th, end is the midnight that starts the 11th, so a movement at 23:59 on the 10th
        // counts and one at midnight does not.
        var asAt = f.AsAt ?? today;
        // The cut-off instant: the end of the as-at day in the shop's zone.
        var end = ReportContext.Midnight(asAt.AddDays(1), c.Zone);

        // net stock per item and location up to the cut-off
        var onHand = await c.Db.StockMovements.AsNoTracking()
            .Where(m => m.At < end)
            .GroupBy(m => new { m.StockItemId, m.LocationId })
            .Select(g => new { g.Key.StockItemId, g.Key.LocationId, OnHand = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);

        // Movements whose item is missing here are dropped by the ContainsKey check below, so the
        // later items[...] lookups cannot miss.
        var items = await c.Db.StockItems.AsNoTracking()
            .ToDictionaryAsync(i => i.Id, ct);
        var locations = await c.Db.StockLocations.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        // An item and location pair with no stock level row gets a null reorder level and is never
        // flagged as below reorder.
        var reorder = await c.Db.StockLevels.AsNoTracking()
            .ToDictionaryAsync(l => (l.StockItemId, l.LocationId), l => l.ReorderLevel, ct);

        // the average cost as at the cut-off: the book itself for today, else recomputed
        var priced = asAt >= today
            ? items.ToDictionary(i => i.Key, i => i.Value.AverageCost)
            : await AveragesAsAt(c, end, ct);

        var rows = onHand
            .Where(q => items.ContainsKey(q.StockItemId)
                && (f.LocationId is null || q.LocationId == f.LocationId)
                && (f.StockCategory is null || items[q.StockItemId].Category == f.StockCategory))
            .Select(q =>
            {
                var item = items[q.StockItemId];
                var level = reorder.GetValueOrDefault((q.StockItemId, q.LocationId));
                // An item absent from the price map is valued at zero cost.
                var unit = priced.GetValueOrDefault(q.StockItemId);
                // The comparison is strict: with a level of 5, a quantity of 4 is low and 5 is
                // not. In Status, below zero takes precedence over below reorder.
                var low = level is not null && q.OnHand < level;
                return new
                {
                    Item = item,
                    Location = locations.GetValueOrDefault(q.LocationId, "?"),
                    OnHand = q.OnHand,
                    Average = unit,
                    Value = MoneyMath.Round(q.OnHand * unit, 2),
                    Reorder = level,
                    Status = q.OnHand < 0 ? "Below zero" : low ? "Below reorder" : null as string,
                    Low = q.OnHand < 0 || low,
                };
            })
            .Where(r => !f.OnlyBelowReorder || r.Low)
            .Where(r => r.OnHand != 0 || r.Reorder is not null || r.Item.Active) // hide retired empties
            .ToList();

        // Groups are ordered by the category enum's value, not by its display name.
        var groups = rows
            .GroupBy(r => r.Item.Category)
            .OrderBy(g => g.Key)
            .Select(g => new ReportGroup(Category(g.Key),
                g.OrderBy(r => r.Item.Name).ThenBy(r => r.Location)
                    .Select(r => new ReportRow([r.Item.Name, r.Location, r.Item.Describe(r.OnHand),
                        r.OnHand, r.Item.BaseUnitName, r.Average, r.Value, r.Reorder, r.Status])).ToList(),
                ReportRow.Of(Category(g.Key) + " value", null, null, null, null, null, g.Sum(r => r.Value), null, null),
                Total: g.Sum(r => r.Value)))
            .ToList();

        // The nine columns must line up with the nine values in each row; subtotal and total rows
        // put the value in the seventh slot.
        var table = new ReportTable(null,
            new[]
            {
                new ReportColumn("item", "Item"), new ReportColumn("location", "Location"),
                new ReportColumn("onHand", "On hand"), new ReportColumn("base", "Base units", ColumnType.Quantity),
                new ReportColumn("unit", "Unit"),
                new ReportColumn("average", "Average cost", ColumnType.Money),
                new ReportColumn("value", "Value", ColumnType.Money),
                new ReportColumn("reorder", "Reorder level", ColumnType.Quantity),
                new ReportColumn("status", "Status"),
            },
            groups,
            ReportRow.Of("Total value", null, null, null, null, null, rows.Sum(r => r.Value), null, null));

        // The count includes rows below zero as well as rows below reorder, and the message is
        // left out when nothing is flagged.
        var below = rows.Count(r => r.Low);
        return await Result(c, [table], ct,
            below == 0 ? null : $"{below} below the reorder level or below zero");
    }

    /// <summary>The average cost each item carried at the cut-off, replayed from
    /// the movements in order: an opening balance sets it, a delivery blends into
    /// it, a reversed delivery is taken back out; anything else leaves it where it stood.</summary>
    private static async Task<Dictionary<System.Guid, decimal>> AveragesAsAt(
        ReportContext c, System.DateTimeOffset end, CancellationToken ct)
    {
        // Averages depend on replay order, so ties on At are broken by Id to keep the result
        // repeatable.
        var moves = await c.Db.StockMovements.AsNoTracking()
            .Where(m => m.At < end).OrderBy(m => m.At).ThenBy(m => m.Id)
            .Select(m => new { m.StockItemId, m.Kind, m.Quantity, m.UnitCost })
            .ToListAsync(ct);

        var onHand = new Dictionary<System.Guid, decimal>();
        var average = new Dictionary<System.Guid, decimal>();
        foreach (var m in moves)
        {
            // The delivery and reversal blends need the quantity held before this movement.
            var heldBefore = onHand.GetValueOrDefault(m.StockItemId);
            var cost = average.GetValueOrDefault(m.StockItemId);
            // An opening with zero or negative quantity leaves the previous cost in place.
            average[m.StockItemId] = m.Kind switch
            {
                StockMovementKind.Opening when m.Quantity > 0 => m.UnitCost,
                StockMovementKind.Delivery
                    => StockBook.AverageAfterDelivery(heldBefore, cost, m.Quantity, m.UnitCost),
                StockMovementKind.DeliveryReversal
                    => StockBook.AverageAfterReversal(heldBefore, cost, -m.Quantity, m.UnitCost),
                _ => cost,
            };
            // Every movement kind changes the running quantity, and it is updated only after
            // averaging, so the next movement sees it.
            onHand[m.StockItemId] = heldBefore + m.Quantity;
        }
        // Items with no movement before the cut-off are absent from the map, and Run values them
        // at zero.
        return average;
    }

    /// <summary>
    /// Only soft drinks get a spaced name; every other category shows its enum name.
    /// </summary>
    public static string Category(StockCategory category) => category switch
    {
        StockCategory.SoftDrinks => "Soft drinks",
        _ => category.ToString(),
    };
}
