using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>
/// What a supplier was delivered, and what was paid, set against the opening balance, in one
/// order: the delivery on credit, with any return set against it as its own row.
/// </summary>
public sealed class SupplierStatementReport : ReportBase
{
    /// <inheritdoc/>
    public override ReportDefinition Definition { get; } = new(
        "supplier-statement", "Supplier statement", "reports.all",
        new[] { "supplier" });

    /// <inheritdoc/>
    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var from = c.Period.From;
        var to = c.Period.To;

        var moves = await PurchasesReport.PayablesMoves(c, to, ct);
        var suppliers = await c.Db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // A supplier with nothing to say in the period is left out; one that has traded, or
        // owes anything earlier, is shown in full.
        var supplierIds = moves.GroupBy(m => m.Supplier)
            .Where(g => g.Any(m => m.Date >= from) || g.Where(m => m.Date < from).Sum(m => m.Amount) != 0m)
            .Select(g => g.Key)
            .Concat(c.Filters.SupplierId is { } one ? new[] { one } : Array.Empty<Guid>())
            .Distinct()
            .Where(s => c.Filters.SupplierId is null || s == c.Filters.SupplierId)
            .OrderBy(s => suppliers.GetValueOrDefault(s, "?"))
            .ToList();

        decimal more = 0, less = 0, owed = 0;
        var groups = supplierIds.Select(s =>
        {
            // The opening balance is everything dated before the period, so the first running
            // balance carries on from it.
            var opening = moves.Where(m => m.Supplier == s && m.Date < from).Sum(m => m.Amount);
            var rows = new List<ReportRow>
            {
                ReportRow.Of(from, "Brought forward", null, null, null, opening),
            };
            decimal running = opening;
            // Movements on the same day are put in the order they were recorded, so the running
            // balance follows the book.
            foreach (var move in moves.Where(m => m.Supplier == s && m.Date >= from).OrderBy(m => m.Date).ThenBy(m => m.At))
            {
                // A positive amount adds to what is owed and a negative one takes off, so each row
                // shows a move in one column only.
                running += move.Amount;
                rows.Add(ReportRow.Of(
                    move.Date,
                    Entry(move),
                    move.Detail.Length == 0 ? null : move.Detail,
                    move.Amount > 0 ? move.Amount : null,
                    move.Amount < 0 ? -move.Amount : null,
                    running));
            }

            // The totals use only movements in the period; the opening balance turns up only in
            // what is owed at the end.
            var lines = moves.Where(m => m.Supplier == s && m.Date >= from).ToList();
            more += lines.Where(m => m.Amount > 0).Sum(m => m.Amount);
            less += lines.Where(m => m.Amount < 0).Sum(m => -m.Amount);
            // What is owed at the end is the sum of each supplier's closing balance, opening
            // balance included.
            owed += running;

            return new ReportGroup(
                suppliers.GetValueOrDefault(s, "?"), rows,
                null, new[] { "Owed at the end: KSh " + ReportFormat.Money(running) }, null, running);
        }).ToList();

        var table = new ReportTable(
            null,
            new[]
            {
                new ReportColumn("date", "Date", ColumnType.Date),
                new ReportColumn("entry", "Entry", ColumnType.Text),
                new ReportColumn("detail", "Invoice or payment", ColumnType.Text),
                new ReportColumn("more", "Owed more", ColumnType.Money),
                new ReportColumn("less", "Owed less", ColumnType.Money),
                new ReportColumn("balance", "Balance", ColumnType.Money),
            },
            groups,
            ReportRow.Of("Total", null, null, more, less, owed),
            new[] { "Owed to suppliers at the end: KSh " + ReportFormat.Money(owed) });

        return await Result(c, new[] { table }, ct, Array.Empty<string>());
    }

    /// <summary>What a movement is called in the book: the source, worded for the way it moved.</summary>
    private static string Entry(PurchasesReport.PayablesMove m) => (m.Kind, m.Reversal) switch
    {
        ("delivery", false) => "Delivery on credit",
        ("delivery", true) => "Delivery reversed",
        ("payment", false) => "Payment",
        ("payment", true) => "Payment reversed",
        (_, false) => "Opening balance",
        (_, true) => "Opening balance reversed",
    };
}

/// <summary>
/// Each supplier's unpaid deliveries, grouped by how long they have been owed, at a point in
/// time. Payments are taken against the oldest deliveries first, as they are settled.
/// </summary>
public sealed class PayablesAgingReport : ReportBase
{
    /// <summary>The cut-offs for the ageing buckets, the rest being "over 90 days".</summary>
    public static readonly int[] Buckets = { 30, 60, 90 };

    /// <inheritdoc/>
    public override ReportDefinition Definition { get; } = new(
        "payables-aging", "Payables aging", "reports.all",
        new[] { "asAt", "supplier" });

    /// <inheritdoc/>
    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        // Without a date given, ageing runs to today in the business's own time zone, not the
        // server's.
        var asAt = c.Filters.AsAt ?? BusinessDates.Of(c.Now, c.Zone);
        var moves = (await PurchasesReport.PayablesMoves(c, asAt, ct))
            .Where(m => c.Filters.SupplierId is null || m.Supplier == c.Filters.SupplierId)
            .ToList();
        var suppliers = await c.Db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // The grand total is built up from the same slots, so it has the same shape as each
        // supplier's row.
        var grand = new decimal[Buckets.Length + 2];
        var groups = new List<ReportRow>();
        foreach (var supplier in moves.GroupBy(m => m.Supplier).OrderBy(g => suppliers.GetValueOrDefault(g.Key, "?")))
        {
            var r = Age(supplier, asAt);
            // A supplier who's all square is left out of the table, though one in credit still
            // shows.
            if (r.All(a => a == 0)) continue;
            for (int i = 0; i < r.Length; i++) grand[i] += r[i];
            groups.Add(ReportRow.Of([suppliers.GetValueOrDefault(supplier.Key, "?"), .. r.Cast<object>()]));
        }

        var table = new ReportTable(
            null,
            new[]
            {
                new ReportColumn("supplier", "Supplier", ColumnType.Text),
                new ReportColumn("current", "Current (0–30 days)", ColumnType.Money),
                new ReportColumn("d60", "31–60 days", ColumnType.Money),
                new ReportColumn("d90", "61–90 days", ColumnType.Money),
                new ReportColumn("over", "Over 90 days", ColumnType.Money),
                new ReportColumn("total", "Total owed", ColumnType.Money),
            },
            new[] { new ReportGroup(null, groups) },
            ReportRow.Of(["Total", .. grand.Cast<object>()]),
            new[] { "Days from the delivery date. Payments settle the oldest deliveries first." });

        return await Result(c, new[] { table }, ct, new[] { $"As at {asAt:d MMM yyyy}" });
    }

    /// <summary>
    /// A supplier's deliveries, by how far past due each still sits; payments settle the
    /// oldest of them first, a return reduces what is owed, overpaying is carried on credit.
    /// </summary>
    public static decimal[] Age(IEnumerable<PurchasesReport.PayablesMove> moves, DateOnly asAt)
    {
        var all = moves.OrderBy(m => m.Date).ThenBy(m => m.At).ToList();
        var open = all.Where(m => m.Amount > 0).Select(m => (m.Date, m.Amount)).ToList();
        // Every payment and return is pooled into one credit, whatever its date, since the
        // oldest-first rule doesn't care which payment settled which delivery.
        var credit = all.Where(m => m.Amount < 0).Sum(m => -m.Amount);

        // Credit is spent on the open deliveries in date order, so the oldest clears first; e.g.
        // deliveries of 100 and 50 with 120 paid leave 0 and 30.
        for (int i = 0; i < open.Count && credit > 0; i++)
        {
            var take = Math.Min(open[i].Amount, credit);
            open[i] = (open[i].Date, open[i].Amount - take);
            credit -= take;
        }

        // There's one slot per cut-off, one for over 90 days and one for the total, matching the
        // table's columns after the name.
        var total = new decimal[Buckets.Length + 2];
        foreach (var (date, amount) in open.Where(o => o.Amount > 0))
        {
            var days = asAt.DayNumber - date.DayNumber;
            // FindIndex gives the first cut-off the age fits under, so 30 days lands in the first
            // bucket and 31 in the second; past 90 it returns -1, which goes to the "over 90"
            // slot.
            var b = Array.FindIndex(Buckets, b => days <= b);
            total[b < 0 ? Buckets.Length : b] += amount;
        }

        // Any credit not already absorbed comes off the current bucket; the buckets then
        // still add up to what is owed.
        total[0] -= credit;
        // The last slot is the sum of the buckets before it, so it's written after the credit is
        // taken off.
        total[^1] = total[..^1].Sum();
        return total;
    }
}
