/*
 * Turns per-day summaries fetched from the database into a daily summary report. A one-day period
 * gives a two-column table of labelled figures from CashBookPrint, plus a note that cost of sales
 * comes from recipes. A longer period fetches one summary per day in date order, gives each day a
 * row, and adds a totals row summed over all days. Both paths pass Result a warning about items
 * with no recipe, or null when there are none.
 */
using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Money;
using Jalnovo.Domain;

namespace Jalnovo.Application.Reports;

// What the day did: sales, the trade cost against them, what is left after, and what the
// accountant has recorded.
public sealed class DailySummaryReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new(
        "daily-summary", "Daily summary", "reports.all", []);

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        // From equal to To means a single day.
        if (c.Period.From == c.Period.To)
        {
            var d = await Summaries.For(c.Db, c.Period.From, true, ct);

            var figures = new ReportTable(null, Columns:
            [
                new("line", "Line", ColumnType.Text),
                new("amount", "Amount", ColumnType.Money)
            ], Groups: [new(null, [.. CashBookPrint.Figures(d).Select(l => ReportRow.Of(l.Item1, l.Item2))])]);

            return await Result(c, [figures], ct,
                NoRecipe(d.NoRecipeItems.Count),
                "Cost of sales comes from recipes and stock cost, so profit is real, not an estimate.");
        }

        var rows = new List<DailySummaryDto>();
        // Both ends are included, so a period from the 1st to the 3rd gives three rows, fetched
        // one after another.
        for (var date = c.Period.From; date <= c.Period.To; date = date.AddDays(1))
            rows.Add(await Summaries.For(c.Db, date, true, ct));

        var table = new ReportTable(null, Columns:
        [
            new("date", "Date", ColumnType.Date),
            new("sales", "Sales (incl. VAT)", ColumnType.Money),
            new("vat", "VAT", ColumnType.Money),
            new("net", "Net sales", ColumnType.Money),
            new("cost", "Cost of sales", ColumnType.Money),
            new("gross", "Gross profit", ColumnType.Money),
            new("expenses", "Expenses", ColumnType.Money),
            new("loss", "Stock loss and cash differences", ColumnType.Money),
            new("bank", "Bank charges", ColumnType.Money),
            new("income", "Other income", ColumnType.Money),
            new("result", "Net", ColumnType.Money)
        ],
            Groups: [new(null, [.. rows.Select(d => Row(d.Date, [d]))])],
            Totals: Row("Total", rows));

        return await Result(c, [table], ct,
            NoRecipe(rows.SelectMany(r => r.NoRecipeItems).Distinct().Count()));
    }

    /// <summary>
    /// Null means no warning: a count of 1 gives "1 item", and a count of 3 gives "3 items".
    /// </summary>
    private static string? NoRecipe(int count) => count == 0
        ? null
        : $"Cost of sales is missing for {count} item{(count == 1 ? "" : "s")} with no recipe";

    /// <summary>
    /// The label is the date or "Total", and the summed values must stay in the same order as the
    /// columns after it.
    /// </summary>
    internal static ReportRow Row(object label, IReadOnlyCollection<DailySummaryDto> d) => ReportRow.Of(
        label,
        d.Sum(x => x.SalesInclVat), d.Sum(x => x.Vat), d.Sum(x => x.NetSales),
        d.Sum(x => x.CostOfSales), d.Sum(x => x.GrossProfit), d.Sum(x => x.Expenses),
        d.Sum(x => x.StockLossAndCash), d.Sum(x => x.BankCharges), d.Sum(x => x.OtherIncome),
        d.Sum(x => x.Net));
}
