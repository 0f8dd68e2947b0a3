/*
 * Tests for printed output. They render the receipt preview from settings, build a bill slip that
 * merges repeated lines and shows VAT-exempt lines apart, check which permissions may be approved
 * or are locked to a role, and write a PDF with the small writer and read it back through PdfPig.
 * Text slips are checked by searching their rendered text, and the PDF by opening its bytes with a
 * real reader.
 */
using System.Text.Json.Nodes;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using UglyToad.PdfPig;

namespace Jalnovo.Tests.Application;

public class PrintingTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 1, 21, 30, 0, TimeSpan.FromHours(3));

    [Fact]
    public void The_receipt_preview_renders_bill_and_receipt_with_voids_kept_out_of_the_totals()
    {
        // Settings start from what Read returns for null, then two values are laid over them: a
        // business name, and the switch that prints voided lines on receipts.
        var values = SettingsRegistry.Read(null).With(new Dictionary<string, JsonNode?>
        {
            ["business.name"] = "Mama Oliech", ["print.showVoidsOnReceipt"] = true, 
        });

        // The 42 is the paper width in characters, and every receipt line is checked against it
        // below.
        var (bill, receipt) = ReceiptPreview.Render(values, 42, null, At);

        Assert.Contains("BILL 1 · Ticket #1042", bill.Text);
        Assert.Contains(Slips.NotAReceiptText, bill.Text);
        Assert.Contains("Total includes VAT 16%: KSh 106.21", bill.Text);      // 770 at 16% holds 106.21
        Assert.Contains("RECEIPT No. 2041", receipt.Text);
        // The voided line is printed because of the setting but is left out of the total. So the
        // total reads 770, never the larger sum that includes the void.
        Assert.Contains("Guiness VOID", receipt.Text);
        // The change is the cash tendered less the total: 1,000 − 770 = 230.
        Assert.Contains("Cash 1,000 · Change 230", receipt.Text);
        Assert.Contains("KSh 770", receipt.Text);
        Assert.DoesNotContain("KSh 1,070", receipt.Text);
        Assert.DoesNotContain(Slips.PoweredByText, receipt.Text);
        Assert.All(receipt.Text.Split('\n'), line => Assert.True(line.Length <= 42, line));
        Assert.NotEmpty(receipt.EscPos);
    }

    [Fact]
    public void Same_lines_are_added_up_and_vat_exempt_lines_are_shown_apart()
    {
        // VAT amounts are switched off, so the bill carries an inclusive-of-VAT note instead of
        // figures.
        var style = new SlipStyle(32, true, VatAmounts: false);
        var business = new BusinessInfo("Bar");
        // The two lines with the same name and unit price merge into one of quantity 3 (1 + 2).
        // The exempt line is listed under its own heading.
        var lines = new[]
        {
            new SlipLine(1, "Tusker", Amount: 250, UnitPrice: 250, VatRate: 16, Vat: 34.48m),
            new SlipLine(2, "Tusker", Amount: 500, UnitPrice: 250, VatRate: 16, Vat: 68.97m),
            new SlipLine(1, "Water", Amount: 100, UnitPrice: 100, VatExempt: true),
        };

        var text = Slips.Bill(new BillSlip(business, 2, 7, true, "T1", "edna", "Bar", At, lines), style).Text;

        Assert.Contains("3 x Tusker", text);
        Assert.Contains("Inclusive of VAT", text);
        Assert.Contains("VAT exempt:", text);
        Assert.Contains("REPRINT", text);
        Assert.Contains("Replaces earlier bills", text);
        Assert.Single(Slips.AddUp(lines), l => l.Name == "Tusker");
    }

    [Fact]
    public void A_pdf_opens_with_its_pages_and_text()
    {
        // A landscape page is 841.89 points wide, the long side of A4, as checked on the first
        // page below.
        var pdf = new SimplePdf(landscape: true);
        pdf.Text(40, 50, "Sales (by item) · 1–7 Dec", 15, bold: true);
        pdf.Fill(40, 60, 200, 14, 0.92f);
        pdf.NewPage();
        pdf.Box(40, 60, 42, 18);
        pdf.Line(40, 104, 555, 104);
        // Footers are written after all pages exist, by going back to each page with UsePage, so
        // the total page count is known when each footer is drawn.
        for (var page = 0; page < pdf.PageCount; page++)
        {
            pdf.UsePage(page);
            pdf.Text(40, pdf.PaperHeight - 18, $"Page {page + 1} of {pdf.PageCount} (x)", 8);
        }

        using var doc = PdfDocument.Open(pdf.Build());

        Assert.Equal(2, doc.NumberOfPages);
        Assert.Equal(841.89, doc.GetPage(1).Width, 1);
        Assert.Contains("Sales (by item) · 1–7 Dec", doc.GetPage(1).Text);
        Assert.Contains("Page 2 of 2 (x)", doc.GetPage(2).Text);
        // Measure takes a width from per-glyph metrics, so wide letters measure longer than narrow
        // ones at the same size and count.
        Assert.True(SimplePdf.Measure("WWW", 10, bold: true) > SimplePdf.Measure("iii", 10));
    }

    [Fact]
    public void Money_and_people_actions_cannot_be_approved_and_admin_keeps_the_permissions_screen()
    {
        // Settling a ticket and managing staff cannot be set to need approval, while voiding an
        // order can. The admin role's hold on permissions.manage is locked, but a supervisor's is
        // not.
        Assert.Contains("ticket.settle", PermissionCatalog.NotApprovable);
        Assert.True(PermissionCatalog.IsApprovable("order.void"));
        Assert.False(PermissionCatalog.IsApprovable("staff.manage"));
        Assert.True(PermissionCatalog.IsLocked("admin", "permissions.manage"));
        Assert.False(PermissionCatalog.IsLocked("supervisor", "permissions.manage"));
    }
}
