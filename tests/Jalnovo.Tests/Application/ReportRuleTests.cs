/*
 * Tests for report date ranges and exports. Quick ranges are resolved from a given day, and one
 * sample sales report is written as CSV, as an Excel workbook and as a PDF, and each is read back.
 * The sample has cell text that begins like a spreadsheet formula, a comma inside a name, negative
 * numbers, a group subtotal and a total, and optional extra rows to force PDF page breaks. The run
 * time is stored in UTC and shown in the Nairobi zone, three hours ahead.
 */
using System.Text;
using ClosedXML.Excel;
using Jalnovo.Application.Reports;
using UglyToad.PdfPig;

namespace Jalnovo.Tests.Application;

public class ReportRuleTests
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Africa/Nairobi");
    private static DateOnly D(string iso) => DateOnly.ParseExact(iso, "yyyy-MM-dd");

    /// <summary>
    /// The subtotal and total match the first three rows: quantities 2 + 1.5 − 1 = 2.5 and amounts
    /// 500 + 1250.5 − 250 = 1500.5. Extra rows do not change them, and rows without a share leave
    /// that cell empty.
    /// </summary>
    private static ReportResult Sales(int moreRows = 0) => new(
        "salesByItem", "Sales: by item", "Mon 30 Nov 2026", ["Terminal: Bar"],
        new DateTimeOffset(2026, 11, 30, 21, 30, 0, TimeSpan.Zero),
        [new ReportTable(null,
            [new("item", "Item"), new("qty", "Qty", ColumnType.Quantity), new("amount", "Amount", ColumnType.Money),
             new("share", "Share", ColumnType.Percent)],
            [new ReportGroup("Drinks",
                [ReportRow.Of("=HYPERLINK(\"http://x\")", 2m, 500m, 12.5m), ReportRow.Of("Tusker, large", 1.5m, 1250.5m),
                 ReportRow.Of("+254 700", -1m, -250m), .. Enumerable.Range(1, moreRows).Select(i => ReportRow.Of($"Item {i}", 1m, 10m))],
                Subtotal: ReportRow.Of("Drinks", 2.5m, 1500.5m))],
            Totals: ReportRow.Of("Total", 2.5m, 1500.5m))],
        ["Voids are left out."]);

    /// <summary>
    /// Weeks run from Monday to Sunday. Ranges for the current week or month end on the given day,
    /// while the last week and last month are whole earlier periods, stepping back into the
    /// previous year when needed.
    /// </summary>
    [Theory]
    [InlineData("2026-03-01", QuickRange.Today, "2026-03-01", "2026-03-01")]
    [InlineData("2026-03-01", QuickRange.Yesterday, "2026-02-28", "2026-02-28")]
    [InlineData("2026-03-01", QuickRange.ThisWeek, "2026-02-23", "2026-03-01")]    // a Sunday ends the week begun on Monday
    [InlineData("2026-03-02", QuickRange.ThisWeek, "2026-03-02", "2026-03-02")]
    [InlineData("2026-03-01", QuickRange.LastWeek, "2026-02-16", "2026-02-22")]
    [InlineData("2026-03-01", QuickRange.ThisMonth, "2026-03-01", "2026-03-01")]
    [InlineData("2026-03-01", QuickRange.LastMonth, "2026-02-01", "2026-02-28")]
    [InlineData("2026-01-14", QuickRange.LastMonth, "2025-12-01", "2025-12-31")]
    public void A_quick_range_names_whole_days_from_monday_or_the_first_of_the_month(string today, QuickRange quick, string from, string to) =>
        Assert.Equal((D(from), D(to)), ReportContext.Range(quick, D(today)));

    [Fact]
    public void The_csv_holds_only_detail_rows_quoted_and_with_formulas_kept_as_text()
    {
        var csv = ReportCsv.Build(Sales(), Zone);

        // The CSV begins with the UTF-8 byte-order mark, so the text is compared from the fourth
        // byte on.
        Assert.Equal(Encoding.UTF8.GetPreamble(), csv[..3]);
        // Only detail rows appear, each led by its group name, and the subtotal, total, title and
        // notes are left out. Text starting with = or + gets a leading apostrophe so it stays
        // text, numbers stay bare even when negative, and fields with commas or quotes are quoted
        // with inner quotes doubled.
        Assert.Equal(string.Join(Environment.NewLine,
            "Group,Item,Qty,Amount,Share",
            "Drinks,\"'=HYPERLINK(\"\"http://x\"\")\",2,500,12.5",
            "Drinks,\"Tusker, large\",1.5,1250.5,",
            "Drinks,'+254 700,-1,-250,", ""), Encoding.UTF8.GetString(csv[3..]));
        // Raw keeps every decimal of a quantity rather than rounding it for display.
        Assert.Equal("1.125", ReportFormat.Raw(1.125m, ColumnType.Quantity, Zone));
    }

    [Fact]
    public void The_workbook_opens_with_typed_right_aligned_numbers_and_formulas_as_text()
    {
        using var wb = new XLWorkbook(new MemoryStream(ReportExcel.Build(Sales(), Zone)));
        var sheet = wb.Worksheet(1);

        // The sheet name drops the colon of the title, since Excel does not allow one in sheet
        // names.
        Assert.Equal("Sales by item", sheet.Name);
        // 21:30 UTC plus three hours gives 00:30 on the next day.
        Assert.Equal("Run 1 Dec 2026 00:30", sheet.Cell(4, 1).GetString());
        // Title, period, filter, run time, note, a blank row; then the header (row 7), the group, its rows.
        Assert.Equal(["Item", "Qty", "Amount", "Share"], sheet.Row(7).CellsUsed().Select(c => c.GetString()));
        // The panes are split below the header row, so it stays visible while scrolling.
        Assert.Equal(7, sheet.SheetView.SplitRow);
        // Row 9 is the first detail row. Its formula-like text is stored as a plain string, not a
        // formula, and without the apostrophe the CSV adds.
        Assert.False(sheet.Cell(9, 1).HasFormula);
        Assert.Equal("=HYPERLINK(\"http://x\")", sheet.Cell(9, 1).GetString());
        Assert.Equal(500, sheet.Cell(9, 3).GetDouble());
        Assert.Contains("KSh", sheet.Cell(9, 3).Style.NumberFormat.Format);
        // Percent cells are stored as fractions, so 12.5 becomes 0.125 for the percent format to
        // show.
        Assert.Equal(0.125, sheet.Cell(9, 4).GetDouble());
        Assert.All([sheet.Cell(7, 3), sheet.Cell(9, 2), sheet.Cell(9, 3)],
            c => Assert.Equal(XLAlignmentHorizontalValues.Right, c.Style.Alignment.Horizontal));
        // Row 12 is the bold subtotal, after detail rows 9 to 11, and the total follows on row 13.
        Assert.True(sheet.Cell(12, 3).Style.Font.Bold);
        Assert.Equal("Total", sheet.Cell(13, 1).GetString());
    }

    [Fact]
    public void The_pdf_opens_with_numbers_right_aligned_under_their_header_and_every_page_numbered()
    {
        // Sixty extra rows force the report onto more than one page.
        using var doc = PdfDocument.Open(ReportPdf.Build(Sales(moreRows: 60), "Mama Oliech", Zone));

        var first = doc.GetPage(1);
        Assert.Contains("Sales: by item", first.Text);
        Assert.Contains("Run 1 Dec 2026 00:30", first.Text);
        Assert.Contains("Voids are left out.", first.Text);
        // The header is printed in capitals, and the amount's right edge must line up with its
        // header's within half a point.
        var header = first.GetWords().Single(w => w.Text == "AMOUNT");
        var amount = first.GetWords().Single(w => w.Text == "500");
        Assert.Equal(header.BoundingBox.Right, amount.BoundingBox.Right, 0.5);
        Assert.Contains("12.5%", first.Text);
        // The last page repeats the footer with the page count and the column header, and it
        // carries the total.
        var last = doc.GetPage(doc.NumberOfPages);
        Assert.True(doc.NumberOfPages > 1);
        Assert.Contains($"Page {doc.NumberOfPages} of {doc.NumberOfPages}", last.Text);
        Assert.Contains("Mama Oliech · Sales: by item", last.Text);
        Assert.Contains("AMOUNT", last.Text);                  // the column header repeats on a new page
        Assert.Contains("1,500.5", last.Text);
    }
}
