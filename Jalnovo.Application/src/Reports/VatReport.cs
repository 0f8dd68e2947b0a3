/*
 * Builds a VAT summary for the work periods chosen in the report context. Sales lines are summed
 * per work period and rate in the database. Each period is then mapped to its business date and
 * the rows are merged in memory, so two periods on one date share a row per rate. The merged rows
 * feed a per-day table and a totals-by-rate table, which go to Result together with a
 * settled-tickets note.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Money;

namespace Jalnovo.Application.Reports;

public sealed class VatReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new(
        "vat", "VAT summary", "reports.all", Array.Empty<string>());

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        // The business date comes from the same policy the rest of the system
        // uses (and it is NOT necessarily the sheet's opening date).
        var dates = await c.Db.WorkPeriods.AsNoTracking()
            .Where(p => c.Period.PeriodIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.BusinessDate ?? BusinessDates.Of(p.OpenedAt, c.Zone), ct);

        // The query sums to one row per period, rate and exemption flag. Gross is taken after
        // discounts, while Net and Vat are summed as stored.
        var raw = await SalesQuery.Lines(c.Db, c.Period.PeriodIds)
            .GroupBy(l => new { l.WorkPeriodId, l.VatRate, l.VatExempt })
            .Select(g => new
            {
                g.Key.WorkPeriodId,
                g.Key.VatRate,
                g.Key.VatExempt,
                Gross = g.Sum(l => l.Gross - l.Discount),
                Net = g.Sum(l => l.Net),
                Vat = g.Sum(l => l.Vat)
            })
            .ToListAsync(ct);

        // Rows are regrouped because several periods can share one business date. The label comes
        // from RateLabel, so a rate of 5.5 gives "VAT 5.5%", and a rate of 0 that is not exempt
        // gives "Zero-rated".
        var rows = raw.Select(r => new { Date = dates[r.WorkPeriodId], Label = RateLabel(r.VatRate, r.VatExempt), r.VatRate, r.VatExempt, r.Gross, r.Net, r.Vat })
            .GroupBy(r => new { r.Date, r.Label, r.VatRate, r.VatExempt })
            .Select(g => new { g.Key.Date, g.Key.Label, g.Key.VatRate, g.Key.VatExempt, Gross = g.Sum(x => x.Gross), Net = g.Sum(x => x.Net), Vat = g.Sum(x => x.Vat) })
            .ToList();

        var columns = new[] { new ReportColumn("rate", "Rate", ColumnType.Text), new ReportColumn("gross", "Gross after discounts", ColumnType.Money),
            new ReportColumn("net", "Net", ColumnType.Money), new ReportColumn("vat", "VAT", ColumnType.Money) };

        // Days are sorted by date. Within a day, rates run from highest to lowest, and a
        // non-exempt line comes before an exempt one at the same rate, since false sorts before
        // true.
        var perDay = new ReportTable("Per day", columns,
            rows.GroupBy(r => r.Date).OrderBy(g => g.Key).Select(g => new ReportGroup(g.Key.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture),
                g.OrderByDescending(r => r.VatRate).ThenBy(r => r.VatExempt).Select(r => ReportRow.Of(r.Label, r.Gross, r.Net, r.Vat)).ToList(),
                ReportRow.Of("Day total", g.Sum(r => r.Gross), g.Sum(r => r.Net), g.Sum(r => r.Vat)), null, null, g.Sum(r => r.Vat))).ToList());

        // Rows from every day are summed per rate here, and the grand total row covers all of
        // them.
        var perRate = new ReportTable("Totals by rate", columns, new[]
        {
            new ReportGroup(null,
                rows.GroupBy(r => new { r.Label, r.VatRate, r.VatExempt }).OrderByDescending(g => g.Key.VatRate).ThenBy(g => g.Key.VatExempt)
                    .Select(g => ReportRow.Of(g.Key.Label, g.Sum(r => r.Gross), g.Sum(r => r.Net), g.Sum(r => r.Vat))).ToList())
        }, ReportRow.Of("Total", rows.Sum(r => r.Gross), rows.Sum(r => r.Net), rows.Sum(r => r.Vat)));

        return await Result(c, new[] { perDay, perRate }, ct,
            "Settled tickets only: VAT is due on what was paid.");
    }

    /// <summary>The label a VAT line groups under.</summary>
    public static string RateLabel(decimal rate, bool exempt)
        => exempt ? "Exempt" : rate == 0 ? "Zero-rated" : $"VAT {rate:0.##}%";
}
