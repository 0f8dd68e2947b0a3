/*
 * Builds the printed slips for a shift cash-up, a single drawer movement, a waiter's own sales and
 * the day-close report. Each public method starts a ReceiptBuilder with the style's column width
 * and cut setting, chains centred text and two-column rows, then ends with Cut and Build to return
 * a PrintDocument. Figures go through the Slips formatting helpers, wrapped here by Amount and
 * Signed so signs and separators look the same on every slip. CashUp, Movement and Waiter convert
 * times with the caller's local function before formatting them, while DayReport formats openedAt
 * and closedAt as given.
 */
using System.Globalization;
using Jalnovo.Domain.Cash;
using Jalnovo.Application.Printing;

namespace Jalnovo.Application.Cash;

/// <summary>
/// Cash-up, pay-out, cash-drop, waiter's own sales and the day report.
/// </summary>
public static class CashSlips
{
    /// <summary>A whole number of shillings with a thousands separator: 45,566.</summary>
    private static string Amount(decimal amount) => Slips.Amount(amount);

    /// <summary>A difference with its sign: "+153", "-12", or "0".</summary>
    private static string Signed(decimal amount) =>
        amount == 0 ? "0" : (amount > 0 ? "+" : "-") + Amount(Math.Abs(amount));

    /// <summary>Day and time: "31 May 08:14".</summary>
    private static string Time(DateTimeOffset at) =>
        at.ToString("dd MMM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The shift cash-up: what came, what was counted, who said so.</summary>
    public static PrintDocument CashUp(
        ShiftDto s, string business, Func<DateTimeOffset, DateTimeOffset> local, SlipStyle style)
    {
        // The header's time range ends in "open" when the shift has no ClosedAt yet, so a
        // mid-shift cash-up still prints.
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text(business, TextStyle.Bold | TextStyle.Center)
            .Text($"CASH-UP · {s.Terminal} · {s.Cashier}", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text($"{Time(local(s.OpenedAt))} - {(s.ClosedAt is { } at ? Time(local(at)) : "open")}",
                TextStyle.Center)
            .Separator()
            .Columns2("Opening float", Amount(s.OpeningFloat), TextStyle.None)
            .Columns2("Cash settled", "+" + Amount(s.CashSettled), TextStyle.None);

        // Only movements whose Kind string is "PayOut" are itemised here; drops appear once as the
        // single total below, and the expected figure further down subtracts s.PayOuts rather than
        // summing these lines.
        foreach (var m in s.Movements.Where(m => m.Kind == "PayOut"))
            b.Columns2($"Pay out · {m.Category}", "-" + Amount(m.Amount), TextStyle.None);

        // The drop line is left out unless the total is above zero, so a shift with no drops shows
        // no empty row.
        if (s.Drops > 0) b.Columns2("Dropped to safe", "-" + Amount(s.Drops), TextStyle.None);

        // A stored Expected is printed as is; otherwise it is worked out, e.g. float 5,000 + cash
        // settled 40,000 - pay-outs 2,000 - drops 10,000 = 33,000.
        var expected = s.Expected ?? s.OpeningFloat + s.CashSettled - s.PayOuts - s.Drops;
        b.Columns2("EXPECTED", Slips.Money(expected, style.Currency), TextStyle.Bold)
            .Separator();

        foreach (var note in s.Denominations)
        {
            // Note counts are keyed by the denomination written in invariant culture; a
            // denomination missing from CountNotes yields 0 and its row is skipped.
            var n = s.CountNotes.GetValueOrDefault(note.ToString(CultureInfo.InvariantCulture));
            // For a 1,000 note counted 7 times the row reads "1,000 x 7" on the left and "7,000"
            // on the right.
            if (n > 0) b.Columns2($"{Amount(note)} x {n}", Amount(note * n), TextStyle.None);
        }
        if (s.CountCoins > 0) b.Columns2("Coins", Amount(s.CountCoins), TextStyle.None);

        // A stored Difference wins; otherwise an uncounted shift counts as 0, e.g. counted 32,850
        // against expected 33,000 gives -150, which prints as "SHORT" and "-150".
        var diff = s.Difference ?? (s.Counted ?? 0) - expected;
        b.Columns2("COUNTED", Slips.Money(s.Counted ?? 0, style.Currency), TextStyle.Bold)
            .Columns2(diff < 0 ? "SHORT" : diff > 0 ? "OVER" : "Difference", Signed(diff), TextStyle.Bold)
            .Separator()
            .Columns2($"M-Pesa ({s.MpesaCount})", Amount(s.MpesaTotal), TextStyle.None);

        // The no-code M-Pesa line only appears when there is at least one such payment.
        if (s.MpesaNoCodeCount > 0)
            b.Columns2($"M-Pesa no code ({s.MpesaNoCodeCount})", Amount(s.MpesaNoCodeTotal), TextStyle.None);

        b.Columns2($"Card ({s.CardCount})", Amount(s.CardTotal), TextStyle.None);

        // The "Cash brought by" block is omitted entirely when no waiter handed in cash.
        if (s.Waiters.Count > 0)
        {
            b.Separator().Text("Cash brought by", TextStyle.Bold);
            foreach (var w in s.Waiters) b.Columns2(w.Name, Amount(w.Cash), TextStyle.None);
        }

        // With no receipts the range is left out, since FirstReceipt and LastReceipt would have
        // nothing to show.
        b.Separator()
            .Columns2("Receipts",
                s.Receipts == 0 ? "0" : $"{s.Receipts} · No. {s.FirstReceipt}-{s.LastReceipt}", TextStyle.None);

        if (!string.IsNullOrWhiteSpace(s.Note)) b.Text($"Note: {s.Note}", TextStyle.None);

        // The signature rule is the paper width but never longer than 30 characters, so wide
        // printers still get a short line.
        return b.Separator()
            .Text($"Signed off by {s.SignedOffBy ?? "-"}", TextStyle.None)
            .Feed(2)
            .Text(new string('_', Math.Min(style.Columns, 30)), TextStyle.None)
            .Text("Signature", TextStyle.None)
            .Cut().Build();
    }

    /// <summary>One slip for one drawer movement. Kind never prints as an enum value.</summary>
    public static PrintDocument Movement(
        DrawerMovement m, string business, string terminal, string by, string? approvedBy,
        Func<DateTimeOffset, DateTimeOffset> local, SlipStyle style)
    {
        // Any kind other than PayOut prints as "CASH DROP", so the enum name never reaches the
        // paper.
        var kind = m.Kind == DrawerMovementKind.PayOut ? "PAY OUT" : "CASH DROP";
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text(business, TextStyle.Center)
            .Text(kind, TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Separator()
            .Columns2("Amount", Slips.Money(m.Amount, style.Currency), TextStyle.Bold | TextStyle.DoubleHeight);

        // The "For" row is printed only when the movement has a category.
        if (m.CategoryName is not null) b.Columns2("For", m.CategoryName, TextStyle.None);
        if (!string.IsNullOrWhiteSpace(m.Note)) b.Text($"Note: {m.Note}", TextStyle.None);

        // Unlike the other slips, the time here includes the year.
        b.Columns2("By", $"{by} · {terminal}", TextStyle.None)
            .Columns2("When", local(m.At).ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), TextStyle.None);

        // The approver row shows only when an approval was given for this movement.
        if (approvedBy is not null) b.Columns2("Approved by", approvedBy, TextStyle.None);

        return b.Feed(2)
            .Text(new string('_', Math.Min(style.Columns, 30)), TextStyle.None)
            .Text("Signature", TextStyle.None)
            .Cut().Build();
    }

    /// <summary>What one waiter takes away from the day: theirs only, nobody else's.</summary>
    public static PrintDocument Waiter(
        MySalesDto m, string business, Func<DateTimeOffset, DateTimeOffset> local, SlipStyle style)
    {
        // The header says "No day open" when the waiter's period has no opening time.
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text(business, TextStyle.Center)
            .Text($"MY SALES · {m.Name}", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text(m.PeriodOpenedAt is { } opened ? $"Day from {Time(local(opened))}" : "No day open",
                TextStyle.Center)
            .Separator()
            .Columns2("Total sales", Slips.Money(m.Total, style.Currency), TextStyle.Bold)
            .Columns2("Tickets", m.Tickets.ToString(CultureInfo.InvariantCulture), TextStyle.None)
            .Separator()
            .Text("Brought to the cashier", TextStyle.Bold)
            .Columns2("Cash", Amount(m.Cash), TextStyle.None)
            .Columns2("M-Pesa", Amount(m.Mpesa), TextStyle.None)
            .Columns2("Card", Amount(m.Card), TextStyle.None)
            .Separator()
            .Columns2("Bills still open", m.OpenBills.Count.ToString(CultureInfo.InvariantCulture), TextStyle.Bold);

        // Each open bill is listed with its number, place and total under the count line above it.
        foreach (var bill in m.OpenBills)
            b.Columns2($"#{bill.Number} {bill.Where}", Amount(bill.Total), TextStyle.None);

        return b.Cut().Build();
    }

    /// <summary>
    /// The day report: the totals for the day and the profit under them.
    /// Printed when the proprietor closes the day.
    /// </summary>
    public static PrintDocument DayReport(
        Day.DaySummaryDto d, string business, DateTimeOffset openedAt, DateTimeOffset closedAt,
        string closedBy, SlipStyle style)
    {
        // The day's open and close times are formatted directly, with no local-time conversion.
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text(business, TextStyle.Bold | TextStyle.Center)
            .Text("DAY REPORT · Z", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text($"{Time(openedAt)} - {Time(closedAt)}", TextStyle.Center)
            .Text($"Closed by {closedBy}", TextStyle.Center)
            .Separator()
            .Columns2("Tickets", d.Tickets.ToString(CultureInfo.InvariantCulture), TextStyle.None)
            .Columns2("Gross sales", Amount(d.Gross), TextStyle.None);

        // The discount line is skipped when there were none, and is shown as a deduction
        // otherwise.
        if (d.Discounts != 0) b.Columns2("Discounts", "-" + Amount(d.Discounts), TextStyle.None);

        b.Columns2("NET + VAT", Slips.Money(d.Net + d.Vat, style.Currency), TextStyle.Bold)
            .Columns2("Gifts (at price)", Amount(d.Gifts), TextStyle.None)
            .Columns2("Voids", Amount(d.Voids), TextStyle.None)
            .Separator();

        // Each VAT rate gets a net line in whole shillings and a VAT line with cents.
        foreach (var r in d.VatRates)
            b.Columns2($"{r.Label} net", Amount(r.Net), TextStyle.None)
                .Columns2($"{r.Label} VAT", Slips.MoneyCents(r.Vat, style.Currency), TextStyle.None);

        b.Separator()
            .Text("Payments", TextStyle.Bold);

        foreach (var p in d.Payments)
            b.Columns2($"{p.Type} ({p.Count})", Amount(p.Amount), TextStyle.None);

        // Rounding can go either way, so it prints with its sign and only when non-zero.
        if (d.Rounding != 0) b.Columns2("Rounding", Signed(d.Rounding), TextStyle.None);

        b.Columns2("TOTAL TAKEN", Slips.Money(d.PaymentsTotal, style.Currency), TextStyle.Bold)
            .Separator();

        // The cash-ups block appears only when at least one shift difference was recorded.
        if (d.ShiftDifferences.Count > 0)
        {
            b.Text("Cash-ups", TextStyle.Bold);
            foreach (var sh in d.ShiftDifferences)
                b.Columns2($"{sh.Cashier} · {sh.Terminal}", Signed(sh.Difference), TextStyle.None);
        }

        b.Columns2("Pay-outs", Amount(d.PayOuts), TextStyle.None);

        // The profit section is printed only when the summary carries a Profit figure.
        if (d.Profit is { } profit)
        {
            // StockLossAndCash is negated before signing, so a loss of 300 prints as "-300" and a
            // gain prints with "+".
            b.Separator()
                .Text("Profit", TextStyle.Bold)
                .Columns2("Net sales", Amount(profit.NetSales), TextStyle.None)
                .Columns2("Cost of sales", "-" + Amount(profit.CostOfSales), TextStyle.None)
                .Columns2("Gross profit", Amount(profit.GrossProfit), TextStyle.None)
                .Columns2("Expenses", "-" + Amount(profit.Expenses), TextStyle.None)
                .Columns2("Stock loss, cash diff.", Signed(-profit.StockLossAndCash), TextStyle.None);

            if (profit.BankCharges != 0) b.Columns2("Bank charges", "-" + Amount(profit.BankCharges), TextStyle.None);
            if (profit.OtherIncome != 0) b.Columns2("Other income", Amount(profit.OtherIncome), TextStyle.None);

            b.Columns2("NET FOR THE DAY", Slips.Money(profit.Net, style.Currency), TextStyle.Bold);

            // A warning follows the profit lines when some items had no recipe to cost them.
            if (profit.NoRecipeItems.Count > 0)
                b.Text($"Cost of sales missing for {profit.NoRecipeItems.Count} items with no recipe", TextStyle.None);
        }

        return b.Cut().Build();
    }
}
