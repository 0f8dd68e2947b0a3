/*
 * Produces the day's summary in two forms: a PDF page and a slip queued for a receipt printer.
 * Both entry points first require view access for the current user. They then load the summary
 * with late entries included and read the business name from settings. Figures turns the summary
 * into ordered labelled amounts, and Lines formats those amounts as text. Pdf lays the lines out
 * top to bottom and adds end-of-day balances. PrintReceipt finds an active printer, builds a
 * two-column slip, queues it and saves database changes.
 */
using System.Globalization;

using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Money;

public sealed record PrintSummaryRequest(Guid PrinterId);

/// <summary>
/// Prints the daily summary. One list of (label, amount, emphasised) lines feeds both
/// the PDF and the printer ticket, so the two always show the same figures.
/// </summary>
public sealed class CashBookPrint(
    IJalnovoDb db, ICurrentSession session, MoneyAccess access, PrintQueue queue)
{
    /// <summary>
    /// Uses invariant culture with at most two decimals and no trailing zeros, so 1234.567 becomes
    /// "1,234.57" and 1234.00 becomes "1,234".
    /// </summary>
    private static string Amount(decimal amount) => amount.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Row order is fixed. The rounding row appears only when it is nonzero. Category and
    /// stock-loss breakdown rows are indented two spaces under their totals. A margin of 42.36
    /// labels the row "Gross profit (42.4%)", and a null margin leaves the label bare.
    /// </summary>
    public static IReadOnlyList<(string Label, decimal Amount, bool Strong)> Figures(DailySummaryDto s) => new List<(string, decimal, bool)>
    {
        ("Sales (incl. VAT)", s.SalesInclVat, false),
        ("VAT", s.Vat, false),
    }.Concat(s.Rounding == 0 ? [] : new[] { ("Rounding", s.Rounding, false) })
        .Concat(new[]
        {
            ("Net sales", s.NetSales, true),
            ("Cost of sales", s.CostOfSales, false),
            ("Gross profit" + (s.GrossMarginPercent is { } margin ? $" ({margin:0.#}%)" : ""), s.GrossProfit, true),
            ("Expenses", s.Expenses, false),
        }).Concat(s.ExpensesByCategory.Select(c => ("  " + c.Name, c.Amount, false)))
        .Concat(new[] { ("Stock loss and cash differences", s.StockLossAndCash, false) })
        .Concat(s.StockLossParts.Select(c => ("  " + c.Name, c.Amount, false)))
        .Concat(new[]
        {
            ("Bank charges", s.BankCharges, false),
            ("Other income", s.OtherIncome, false),
            ("Net for the day", s.Net, true),
        }).ToList();

    public static IReadOnlyList<(string Left, string Right, bool Strong)> Lines(DailySummaryDto s) =>
        Figures(s).Select(l => (l.Label, Amount(l.Amount), l.Strong)).ToList();

    public async Task<byte[]> Pdf(DateOnly date, CancellationToken ct)
    {
        await access.RequireView(session.RequireUser(), ct);
        var summary = await Summaries.For(db, date, includeLate: true, ct);
        var tiles = await CashBook.Tiles(db, date, ct);
        var name = (await SettingsRegistry.Load(db, ct)).String("business.name");

        var pdf = new SimplePdf();
        // No culture is passed here, so the heading date follows the current culture, unlike the
        // receipt, which uses invariant culture.
        pdf.Text(50, 60, $"Daily summary · {date:dddd d MMMM yyyy}", 18, bold: true);
        pdf.Text(50, 80, name, 11);
        float y = 115;
        foreach (var (label, amount, strong) in Lines(summary))
        {
            pdf.Text(50, y, label, 11, strong);
            // Right-aligns the amount by starting it at page width minus the 50-point margin minus
            // its measured width.
            pdf.Text(pdf.PaperWidth - 50 - SimplePdf.Measure(amount, 11, strong), y, amount, 11, strong);
            // Emphasised rows get a thin rule 6 points below the text.
            if (strong) pdf.Line(50, y + 6, pdf.PaperWidth - 50, y + 6, 0.25f);
            y += 20;
        }
        y += 15;
        pdf.Text(50, y, "At the end of the day", 12, bold: true);
        y += 20;
        // These balances come from the cash book tiles rather than the summary, and are never
        // emphasised.
        foreach (var (label, amount) in new (string, decimal)[]
        {
            ("Cash on hand", tiles.CashOnHand), ("M-Pesa received", tiles.MpesaReceived),
            ("M-Pesa balance", tiles.MpesaBalance), ("Bank", tiles.Bank), ("Owed to suppliers", tiles.OwedToSuppliers),
        })
        {
            pdf.Text(50, y, label, 11);
            pdf.Text(pdf.PaperWidth - 50 - SimplePdf.Measure(Amount(amount), 11), y, Amount(amount), 11);
            y += 20;
        }
        y += 10;
        pdf.Text(50, y, "Cost of sales comes from recipes and stock cost, so profit is real, not an estimate.", 9);
        // The warning sits 16 points below the note and names each item that has no recipe.
        if (summary.NoRecipeItems.Count > 0)
            pdf.Text(50, y + 16, $"Cost of sales is missing for {summary.NoRecipeItems.Count} items with no recipe: " +
                                 $"{string.Join(", ", summary.NoRecipeItems)}", 9);
        return pdf.Build();
    }

    public async Task PrintReceipt(DateOnly date, PrintSummaryRequest r, CancellationToken ct)
    {
        await access.RequireView(session.RequireUser(), ct);
        // An unknown printer and an inactive printer both fail with the same message.
        var printer = await db.Printers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == r.PrinterId && p.Active, ct)
            ?? throw new DomainException("Choose a printer that is switched on.");
        var summary = await Summaries.For(db, date, includeLate: true, ct);
        var name = (await SettingsRegistry.Load(db, ct)).String("business.name");

        // Slip width comes from the printer's column count.
        var builder = new ReceiptBuilder(printer.Columns, printer.CutAfterSlip)
            .Text(name, TextStyle.Bold | TextStyle.Center)
            .Text("DAILY SUMMARY", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text(date.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture), TextStyle.Center)
            .Separator();
        foreach (var (l, a, strong) in Lines(summary))
            builder.Columns2(l, a, strong ? TextStyle.Bold : TextStyle.None);

        // The cut is added before building, and the job is only queued here; the save that follows
        // commits the changes.
        queue.Enqueue(printer, PrintJobKind.Report, builder.Cut().Build());
        await db.SaveChangesAsync(ct);
    }
}
