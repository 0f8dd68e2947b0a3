/*
 * Builds the printable slips (bill, receipt, dispense, void and printer test) by driving a
 * ReceiptBuilder through a set of shared writer helpers. Bill and receipt both go through
 * WriteBusiness, WriteItems and WriteVat. WriteItems adds up the lines and returns only the
 * non-void ones, so the VAT section and the receipt's rounding both work from that list. Money is
 * formatted through Amount and Money with the en-KE culture, with KES shown as KSh. Test writes a
 * real sample bill and dispense slip onto a single builder, so one document holds both.
 */
using System.Globalization;
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Printing;

public static class Slips
{
    public const string PoweredByText = "Powered by Jalnovo POS";
    public const string NotAReceiptText = "This is not a receipt";
    public const string InclusiveOfVatText = "Inclusive of VAT";

    /// <summary>
    /// Whole values drop the decimals and fractional values keep two places: 1250m gives "1,250"
    /// and 1250.5m gives "1,250.50".
    /// </summary>
    public static string Amount(decimal amount)
        => amount.ToString(decimal.Truncate(amount) == amount ? "#,##0" : "#,##0.00", Kenya);

    /// <summary>
    /// Money goes through Amount, so whole sums show no cents: Money(500, "KES") gives "KSh 500".
    /// MoneyCents always shows two places ("KSh 500.00") and is used in the VAT lines. Any currency
    /// other than KES keeps its code, as in "USD 500".
    /// </summary>
    public static string Money(decimal amount, string currency)
        => Money(Amount(amount), currency);

    public static string MoneyCents(decimal amount, string currency)
        => Money(amount.ToString("#,##0.00", Kenya), currency);

    private static string Money(string amount, string currency)
        => (currency == "KES" ? "KSh" : currency) + " " + amount;

    /// <summary>
    /// Uses the invariant culture with up to two decimals: 2m gives "2", 1.5m gives "1.5" and
    /// 0.333m gives "0.33". WriteVat also uses it for rates, so 16m prints as "16".
    /// </summary>
    private static string Qty(decimal q) => q.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example "2 x Tusker Lager (Cold)". The brackets are left out when Options is null or
    /// empty.
    /// </summary>
    private static string LineText(SlipLine l) => Qty(l.Quantity) + " x " + l.Name
        + (l.Options is { Length: > 0 } o ? " (" + o + ")" : "");

    public static PrintDocument Bill(BillSlip d, SlipStyle style)
    {
        // WriteBill returns the same builder it was given, so the footer and the not-a-receipt
        // line follow the VAT section.
        var b = WriteBill(new ReceiptBuilder(style.Columns, style.Cut), d, style);
        WriteFooter(b, d.Business, style);
        return b.Text(NotAReceiptText, TextStyle.Center | TextStyle.Small).Cut().Build();
    }

    /// <summary>Lines with the same item, option, price and VAT treatment added up for
    /// display. Totals are unaffected: the sum is the same whether added up or not.</summary>
    public static IReadOnlyList<SlipLine> AddUp(IEnumerable<SlipLine> lines)
        => [.. lines
            .GroupBy(l => (l.Name, l.Options, l.UnitPrice, l.VatRate, l.VatExempt, l.IsGift, l.IsVoid))
            .Select(g => g.First() with
            {
                Quantity = g.Sum(l => l.Quantity),
                Amount = g.Sum(l => l.Amount),
                Vat = g.Sum(l => l.Vat),
                Discount = g.Sum(l => l.Discount),
            })];

    private static ReceiptBuilder WriteBusiness(ReceiptBuilder b, BusinessInfo business, SlipStyle style)
    {
        // The logo goes before the name. Address and phone are skipped when they are blank.
        b.Logo(style.Logo).Text(business.Name, TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center);
        if (!string.IsNullOrWhiteSpace(business.Address)) b.Text(business.Address, TextStyle.Center);
        if (!string.IsNullOrWhiteSpace(business.Phone)) b.Text(business.Phone, TextStyle.Center);
        return b;
    }

    private static ReceiptBuilder WriteBill(ReceiptBuilder b, BillSlip d, SlipStyle style)
    {
        WriteBusiness(b, d.Business, style)
            .Separator()
            .Text($"BILL {d.BillNumber} · Ticket #{d.TicketNumber}", TextStyle.Bold | TextStyle.Center);
        // Corrected takes precedence over the bill number. An uncorrected bill 2 gets "Replaces
        // earlier bills", and an uncorrected bill 1 gets no note.
        if (d.Corrected)
            b.Text("Corrected bill · replaces earlier bills", TextStyle.Bold | TextStyle.Center);
        else if (d.BillNumber > 1)
            b.Text("Replaces earlier bills", TextStyle.Center);
        if (d.Reprint) b.Text("REPRINT", TextStyle.Bold | TextStyle.Center);

        b.Separator()
            .Columns2(d.Where, d.At.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture))
            .Columns2("Waiter: " + d.Waiter, d.Terminal)
            .Separator();
        // Only the non-void, added-up lines come back from WriteItems, so voided items never reach
        // the VAT section.
        var lines = WriteItems(b, d.Lines, d.DiscountLabel, style);
        return WriteVat(b, lines, style);
    }

    /// <summary>Writes the (added-up) item lines and the totals. Returns those lines.</summary>
    private static IReadOnlyList<SlipLine> WriteItems(ReceiptBuilder b,
        IReadOnlyList<SlipLine> items, string? discountLabel, SlipStyle style)
    {
        // AddUp keys on name, options, price, VAT rate, exemption and the gift and void flags, so
        // a void and a live line of the same item stay on separate rows.
        var lines = AddUp(items);
        // Void is checked before gift. A void line prints 0 as its amount, whatever it held.
        foreach (var l in lines)
            b.Columns2(l.IsVoid ? LineText(l) + " VOID" : l.IsGift ? LineText(l) + " GIFT" : LineText(l),
                Amount(l.IsVoid ? 0 : l.Amount));
        b.Separator();
        var billable = lines.Where(l => !l.IsVoid).ToList();
        var billDiscount = billable.Sum(l => l.Discount);
        // Subtotal and discount rows appear only when there is a discount. For example, amounts
        // 500 and 270 with a discount of 70 give Subtotal KSh 770, then -KSh 70, then TOTAL KSh
        // 700. Without a discount only TOTAL is printed.
        if (billDiscount != 0)
            b.Columns2("Subtotal", Money(billable.Sum(l => l.Amount), style.Currency))
                .Columns2(discountLabel ?? "Discount", "-" + Money(billDiscount, style.Currency));
        b.Columns2("TOTAL", Money(billable.Sum(l => l.Amount - l.Discount), style.Currency),
            TextStyle.Bold | TextStyle.DoubleHeight);
        return billable;
    }

    /// <summary>The VAT section. Bill and receipt draw it the same way.</summary>
    private static ReceiptBuilder WriteVat(ReceiptBuilder b, IReadOnlyList<SlipLine> lines, SlipStyle style)
    {
        // Without VatAmounts the section is only a note. The exempt row shows only when some
        // non-gift exempt line exists, but its sum covers every exempt line, gifts included.
        if (!style.VatAmounts)
        {
            if (lines.Any(l => !l.VatExempt && !l.IsGift)) b.Text(InclusiveOfVatText);
            if (lines.Any(l => l.VatExempt && !l.IsGift))
                b.Columns2("VAT exempt:", MoneyCents(lines.Where(l => l.VatExempt)
                    .Sum(l => l.Amount - l.Discount), style.Currency));
            return b;
        }
        // Each rate gets its own line, highest rate first, and gift and exempt lines are left out.
        // "Total includes VAT 16%: KSh 1,234.56" is 36 characters, so it prints as one line on 48
        // columns but falls back to two columns on 32.
        foreach (var rate in lines.Where(l => !l.VatExempt && !l.IsGift).GroupBy(l => l.VatRate)
            .OrderByDescending(g => g.Key))
        {
            var amount = MoneyCents(rate.Sum(l => l.Vat), style.Currency);
            var whole = "Total includes VAT " + Qty(rate.Key) + "%: " + amount;
            if (whole.Length <= style.Columns) b.Text(whole);
            else b.Columns2("Includes VAT " + Qty(rate.Key) + "%", amount);
        }
        if (lines.Any(l => l.VatExempt && !l.IsGift))
            b.Columns2("VAT exempt:", MoneyCents(lines.Where(l => l.VatExempt)
                .Sum(l => l.Amount - l.Discount), style.Currency));
        return b;
    }

    /// <summary>The business footer and the Jalnovo line.</summary>
    private static ReceiptBuilder WriteFooter(ReceiptBuilder b, BusinessInfo business, SlipStyle style)
    {
        // Windows line breaks are normalised before splitting. Each trimmed footer line is passed
        // to ReceiptTemplate.Styled, and whatever style it returns is combined with centring.
        if (!string.IsNullOrWhiteSpace(business.Footer))
        {
            b.Separator();
            foreach (var raw in business.Footer.Trim().Replace("\r\n", "\n").Split('\n'))
            {
                var (text, extra) = ReceiptTemplate.Styled(raw.Trim());
                b.Text(text.Trim(), extra | TextStyle.Center);
            }
        }
        // A feed separates the powered-by line from the footer.
        if (style.PoweredBy) b.Feed().Text(PoweredByText, TextStyle.Center);
        return b;
    }

    public static PrintDocument Dispense(DispenseSlip d, SlipStyle style)
        => WriteDispense(new ReceiptBuilder(style.Columns, style.Cut), d, style).Cut().Build();

    private static ReceiptBuilder WriteDispense(ReceiptBuilder b, DispenseSlip d, SlipStyle style)
    {
        // DispenseBold affects only the item lines, not the header or waiter lines.
        var bold = style.DispenseBold ? TextStyle.Bold : TextStyle.None;
        b.Text(d.Header.ToUpperInvariant(), TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Columns2($"{d.Where} · #{d.TicketNumber}", d.At.ToString("HH:mm", CultureInfo.InvariantCulture));
        foreach (var group in d.Groups)
        {
            b.Separator()
                .Text("By: " + group.Waiter, TextStyle.Bold);
            foreach (var l in group.Lines)
            {
                // The short name is used when one is set, otherwise the full name.
                var label = Qty(l.Quantity) + " x " + (l.ShortName ?? l.Name);
                // The per-line amount is printed before discount, while the total below subtracts
                // discounts. Options print uppercased and indented by three spaces.
                if (style.DispenseAmounts) b.Columns2(label, Amount(l.Amount), bold);
                else b.Text(label, bold);
                if (l.Options is { Length: > 0 } o) b.Text("   " + o.ToUpperInvariant());
                if (l.Note is { Length: > 0 } note) b.Text("   Note: " + note);
            }
        }
        b.Separator();
        // The total adds up every line in every group, net of discount.
        if (style.DispenseTotal)
            b.Columns2("TOTAL", Money(d.Groups.SelectMany(g => g.Lines).Sum(l => l.Amount - l.Discount),
                    style.Currency), TextStyle.Bold)
                .Separator();
        if (!string.IsNullOrWhiteSpace(d.TicketNote))
            b.Text("Ticket note: " + d.TicketNote, TextStyle.Bold);
        return b;
    }

    public static PrintDocument Void(VoidSlip d, SlipStyle style)
    {
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text("VOID", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text(d.Header.ToUpperInvariant(), TextStyle.Bold | TextStyle.Center)
            .Columns2($"{d.Where} · #{d.TicketNumber}", d.At.ToString("HH:mm", CultureInfo.InvariantCulture))
            .Separator();
        foreach (var l in d.Lines)
            b.Columns2(LineText(l), "-" + Amount(l.Amount - l.Discount));
        return b.Separator()
            .Text("Reason: " + d.Reason)
            .Text("By: " + d.RequestedBy + " · Approved: " + d.ApprovedBy)
            .Cut().Build();
    }

    /// <summary>The sales receipt: includes payment methods and change.</summary>
    public static PrintDocument Receipt(ReceiptSlip d, SlipStyle style)
    {
        var b = new ReceiptBuilder(style.Columns, style.Cut);
        // The drawer command is issued before anything else is written.
        if (d.OpenDrawer) b.OpenDrawer();
        WriteBusiness(b, d.Business, style)
            .Separator()
            .Text($"RECEIPT No. {d.ReceiptNumber} · Ticket #{d.TicketNumber}", TextStyle.Bold | TextStyle.Center);
        if (d.Copy) b.Text("COPY", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center);
        b.Separator()
            .Columns2(d.Where, d.At.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture))
            .Columns2("Waiter: " + d.Waiter, d.Terminal)
            .Text("Cashier: " + d.Cashier)
            .Separator();
        var lines = WriteItems(b, d.Lines, d.DiscountLabel, style);
        // Rounding rows appear only when Rounding is non-zero. A net total of 698 with Rounding 2
        // prints "+2" and an Amount due of KSh 700, and Rounding -3 prints "-3".
        if (d.Rounding != 0)
        {
            var billable = lines.Sum(l => l.Amount - l.Discount);
            b.Columns2("Rounding", (d.Rounding > 0 ? "+" : "-") + Amount(Math.Abs(d.Rounding)))
                .Columns2("Amount due", Money(billable + d.Rounding, style.Currency), TextStyle.Bold);
        }
        b.Separator();
        foreach (var p in d.Payments)
        {
            // A Cash line mentions change only when Change is above 0, which a null Change never
            // is, so the null-forgiving Value is reached only with a value. Tendered falls back to
            // Amount when null. For example, Tendered 1000, Change 300 and Amount 700 print "Cash
            // 1,000 · Change 300" next to 700. A Card payment with no reference prints just its
            // type.
            var line = p.Type switch
            {
                "Cash" when p.Change > 0 => "Cash " + Amount(p.Tendered ?? p.Amount)
                    + " · Change " + Amount(p.Change!.Value),
                "M-Pesa" when !string.IsNullOrWhiteSpace(p.Reference) => "M-Pesa " + p.Reference,
                "M-Pesa" => "M-Pesa No code",
                "Card" when !string.IsNullOrWhiteSpace(p.Reference) => "Card · ref " + p.Reference,
                _ => p.Type,
            };
            b.Columns2(line, Amount(p.Amount));
        }
        b.Separator();
        WriteVat(b, lines, style);
        b.Separator().Text("Served by " + d.Waiter);
        // The (type, person) pairs are made distinct, so two cash payments brought by the same
        // person print one line.
        if (d.ShowBroughtBy)
            foreach (var (type, who) in d.Payments.Select(p => (p.Type, p.BroughtBy)).Distinct())
                b.Text(type + " brought by " + who);
        return WriteFooter(b, d.Business, style).Cut().Build();
    }

    /// <summary>Two drinks for the test print.</summary>
    public static IReadOnlyList<SlipLine> SampleLines(decimal vatRate) =>
    [
        Sample(2, "Tusker Lager", "Tusker", "Cold", 250m, vatRate),
        Sample(1, "Pineapple Punch", "Pineapple Punch", null, 270m, vatRate),
    ];

    private static SlipLine Sample(decimal quantity, string name, string shortName, string? options,
        decimal price, decimal rate)
    {
        // The calculator's gross becomes the line Amount and its VAT the line Vat, while the price
        // is kept as the unit price.
        var v = VatCalculator.ForLine(price, quantity, rate, false);
        return new SlipLine(quantity, name, options, v.Gross, price, rate, v.Vat, shortName);
    }

    public static PrintDocument Test(TestSlip d, SlipStyle style)
    {
        // The header lists printer, connection and paper width with its column count, followed by
        // a ruler and one line in each text style.
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Logo(style.Logo)
            .Text(d.Business, TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text("Printer test", TextStyle.Center)
            .Separator()
            .Columns2("Printer", d.PrinterName)
            .Text(d.Connection)
            .Columns2("Paper", $"{d.PaperWidthMm} mm · {style.Columns} columns")
            .Separator()
            .Ruler()
            .Text("Bold line", TextStyle.Bold)
            .Text("Double-height line", TextStyle.DoubleHeight)
            .Text("Centred line", TextStyle.Center)
            .Separator()
            .Text("Bill and dispense slips will look like this:")
            .Feed();

        // The real slips with sample data, exactly as they print.
        var sample = SampleLines(d.VatRate);
        // Only the name is passed, and the other three arguments are null.
        var business = new BusinessInfo(d.Business, null, null, null);
        // The logo already heads the test slip, so the sample bill goes without it.
        var slips = style with { Logo = null };
        // The sample bill is written straight into the test builder through the same WriteBill
        // used for real bills.
        WriteBill(b, new BillSlip(business, 1, 1042, false, "Table 7", "edna", "Counter A", d.At,
                sample, false, null), slips);
        WriteFooter(b, business, style)
            .Text(NotAReceiptText, TextStyle.Center | TextStyle.Small)
            .Cut();
        // The dispense slip is appended to the same builder after the cut, followed by the date,
        // the time and "Test OK".
        WriteDispense(b, new DispenseSlip("Counter A", "Table 7", 1042,
                d.At, [new DispenseGroup("edna", sample)], null), style)
            .Columns2("Date", d.At.ToString("dd MMM yyyy", CultureInfo.InvariantCulture))
            .Columns2("Time", d.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
            .Text("Test OK", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Feed(2)
            .Cut();
        // One document is built, holding the header, the sample bill and the sample dispense slip.
        return b.Build();
    }

    /// <summary>Kenya digits: thousands separators, 2 decimal places shown only when needed.</summary>
    private static readonly CultureInfo Kenya = CultureInfo.GetCultureInfo("en-KE");
}
