using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>
/// The differences between counting and the book for one approved stock count. The count is the one named, or failing that the
/// latest approved one that is not an opening count. Each counted item shows what the book expected, what was counted and the
/// difference, valued at the line's unit cost or, where the line carries none, at the item's average cost. With a stock item
/// named, the report instead shows that item's last ten approved counts.
/// </summary>
public sealed class StockVarianceReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new("stock-variance", "Stock variance", "reports.all", new[] { "count", "stockItem" });

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        // Items and location names are loaded once into dictionaries and used for lookups in both
        // report forms.
        var items = await c.Db.StockItems
            .AsNoTracking()
            .ToDictionaryAsync(i => i.Id, ct);

        var locations = await c.Db.StockLocations
            .AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // One item's history: the last ten approved counts of that item, shown oldest first. No opening count: every time the
        // item was counted and what came of it, valued at the line's unit cost or the item's average cost.
        var itemId = c.Filters.StockItemId;
        // An item id that matches no stock item falls through to the whole-count report instead of
        // returning an empty history.
        if (itemId is not null
            && items.TryGetValue(itemId.Value, out var item))
        {
            // Take(10) runs in the database after the descending order, so it keeps the latest ten
            // counts. The in-memory OrderBy then shows them oldest first.
            var history = (await (
                from l in c.Db.StockCountLines.AsNoTracking()
                join k in c.Db.StockCounts.AsNoTracking() on l.CountId equals k.Id
                where l.StockItemId == itemId
                    && k.Status == StockCountStatus.Approved
                    && !k.IsOpening
                    && l.Counted != null
                orderby k.AsAt descending
                select new {
                    k.Id,
                    k.AsAt,
                    k.LocationId,
                    l.Expected,
                    l.Counted,
                    l.UnitCost,
                })
                .Take(10)
                .ToListAsync(ct))
                .OrderBy(t => t.AsAt)
                .Select(t => {
                    // Counted is never null here because the query filters it out. A missing
                    // Expected counts as zero. Example: counted 7, expected 10 gives -3, and at a
                    // unit cost of 45.50 that is valued at -136.50.
                    var diff = t.Counted.GetValueOrDefault() - t.Expected.GetValueOrDefault();
                    return ReportRow.Of(
                        t.AsAt,
                        locations.GetValueOrDefault(t.LocationId, "?"),
                        t.Expected,
                        t.Counted,
                        diff,
                        MoneyMath.Round(diff * (t.UnitCost ?? item.AverageCost), 2));
                })
                .ToList();

            // The title uses the number of rows actually found, so an item counted only four times
            // reads "the last 4 counts".
            var historyTable = new ReportTable(
                $"{item.Name}: the last {history.Count} counts",
                new[] {
                    new ReportColumn("asAt", "Counted at", ColumnType.DateTime),
                    new ReportColumn("location", "Location", ColumnType.Text),
                    new ReportColumn("expected", "Expected", ColumnType.Quantity),
                    new ReportColumn("counted", "Counted", ColumnType.Quantity),
                    new ReportColumn("difference", "Difference", ColumnType.Quantity),
                    new ReportColumn("value", "Variance", ColumnType.Money),
                },
                new[] { new ReportGroup(null, history) },
                ReportRow.Of(
                    "Total",
                    null,
                    null,
                    null,
                    history.Sum(r => (decimal)r.Cells[4]),
                    history.Sum(r => (decimal)r.Cells[5])),
                null);

            return await Result(
                c,
                new[] { historyTable },
                ct,
                "In " + item.BaseUnitName + "s");
        }

        // The count the differences are of: the one named if it is approved, or failing that the latest approved one that is
        // not an opening count.
        StockCount? count;
        if (c.Filters.CountId is { } countId)
        {
            // A named count only has to be approved, so an opening count can be chosen this way. A
            // named count that is not approved leaves count null and gives the "no approved stock
            // count" result.
            count = await c.Db.StockCounts
                .AsNoTracking()
                .FirstOrDefaultAsync(k => k.Id == countId && k.Status == StockCountStatus.Approved, ct);
        }
        else
        {
            // The latest count is chosen by when it was approved, not by its AsAt time.
            count = await c.Db.StockCounts
                .AsNoTracking()
                .Where(k => k.Status == StockCountStatus.Approved && !k.IsOpening)
                .OrderByDescending(k => k.ApprovedAt)
                .FirstOrDefaultAsync(ct);
        }

        if (count is null)
        {
            // With no count there are no tables at all, only the scope message.
            return await Result(c, Array.Empty<ReportTable>(), ct, "No approved stock count yet");
        }

        // The counted items, what counting found them at and what the book had them at: the difference is what counting found
        // MINUS what the book had. Every item costing its line at its own line's price, and at the item's current average cost
        // where the line didn't carry one.
        var lines = (await c.Db.StockCountLines
            .AsNoTracking()
            .Where(l => l.CountId == count.Id && l.Counted != null)
            .ToListAsync(ct))
            .Where(l => items.ContainsKey(l.StockItemId))
            .Select(l => {
                // This indexer cannot miss, because the Where above drops lines whose item is not
                // in the dictionary.
                var item = items[l.StockItemId];
                // Example: counted 12, expected 10 gives 2. At an average cost of 30 and no line
                // unit cost, the value is 60.
                var diff = l.Counted.GetValueOrDefault() - l.Expected.GetValueOrDefault();
                return new {
                    Item = item,
                    l.Expected,
                    l.Counted,
                    Diff = diff,
                    Value = MoneyMath.Round(diff * (l.UnitCost ?? item.AverageCost), 2),
                };
            })
            .ToList();

        // Groups are ordered by the category key, and items by name within each group. Each
        // subtotal adds the already-rounded line values, so the subtotals add up to the net total.
        var groups = lines
            .GroupBy(s => s.Item.Category)
            .OrderBy(g => g.Key)
            .Select(g => new ReportGroup(
                StockOnHandReport.Category(g.Key),
                g.OrderBy(s => s.Item.Name)
                    .Select(s => ReportRow.Of(
                        s.Item.Name,
                        s.Item.Describe(s.Expected.GetValueOrDefault()),
                        s.Item.Describe(s.Counted.GetValueOrDefault()),
                        s.Diff == 0 ? "" : s.Item.Describe(s.Diff),
                        s.Diff,
                        s.Value))
                    .ToList(),
                Total: g.Sum(s => s.Value)))
            .ToList();

        // Shortfalls (counting found fewer than the book had) and overs (more) are given separately in the footer, beside the
        // net total.
        var table = new ReportTable(
            null,
            new[] {
                new ReportColumn("item", "Item"),
                new ReportColumn("expected", "Expected"),
                new ReportColumn("counted", "Counted"),
                new ReportColumn("differenceText", "Difference"),
                new ReportColumn("difference", "Base units", ColumnType.Quantity),
                new ReportColumn("value", "KSh", ColumnType.Money),
            },
            groups,
            ReportRow.Of(
                "Net variance",
                null,
                null,
                null,
                null,
                lines.Sum(s => s.Value)),
            new[] {
                $"Items short: {lines.Count(s => s.Diff < 0)} " +
                    $"(KSh {ReportFormat.Money(lines.Where(s => s.Diff < 0).Sum(s => s.Value))})",
                $"Items over: {lines.Count(s => s.Diff > 0)} " +
                    $"(KSh {ReportFormat.Money(lines.Where(s => s.Diff > 0).Sum(s => s.Value))})",
            });

        // A location that is not in the dictionary shows as "?", the same as in the history rows.
        var scope = $"{locations.GetValueOrDefault(count.LocationId, "?")}" +
            $" · counted by {c.UserName(count.CountedByUserId)} · " +
            $"approved by {c.UserName(count.ApprovedByUserId)} · as at {c.Local(count.AsAt):d MMM yyyy HH:mm}";

        return await Result(c, new[] { table }, ct, scope);
    }
}
