/*
 * These tests cover stock costing, pack quantities and the menu file formats. The costing cases
 * are weighted-average cost after a delivery or its reversal, and the cost-of-sales correction
 * when stock is short. The pack cases are showing and counting stock in packs. The file cases are
 * menu CSV writing and reading, import column mapping, and reading the template and xlsx uploads.
 * Tusker counts in bottles, with packs of six (6) and crate (24). The two price lists make
 * Standard the default.
 */
using System.Text;
using ClosedXML.Excel;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Stock;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Tests.Application;

public class StockMoneyRuleTests
{
    private static readonly StockItem Tusker = new() { Name = "Tusker", BaseUnit = StockUnit.Bottle, Packs = [new("six", 6m), new("crate", 24m)] };
    private static readonly PriceList Standard = new() { Name = "Standard", IsDefault = true }, HappyHour = new() { Name = "Happy Hour" };

    /// <summary>
    /// First row: 10 × 2.00 + 5 × 2.60 = 33 of value over 15 bottles gives 2.20. When stock on hand
    /// is negative before or after the delivery, the average becomes the delivery cost.
    /// </summary>
    [Theory]
    [InlineData(10, 2.00, 5, 2.60, 2.20)]          // (20 + 13) / 15
    [InlineData(-3, 2.00, 10, 2.50, 2.50)]         // already short: nothing to average against
    [InlineData(-10, 2.00, 4, 2.50, 2.50)]         // still short after it
    public void A_delivery_moves_the_average_cost_by_value(decimal onHand, decimal average, decimal delivered, decimal cost, decimal after) =>
        Assert.Equal(after, StockBook.AverageAfterDelivery(onHand, average, delivered, cost));

    [Fact]
    public void A_delivery_in_crates_is_costed_per_bottle_its_reversal_restores_the_average_and_short_stock_corrects_cost_of_sales()
    {
        var line = new DeliveryLine { Factor = Tusker.FactorOf("crate"), Quantity = 2, UnitCost = 2400m };

        // 2 crates × 24 = 48 bottles, and 2400 per crate / 24 = 100 per bottle.
        Assert.Equal((48m, 100m), (line.BaseQuantity, line.BaseUnitCost));
        // 96 × 95 = 9120 less 48 × 100 = 4800 leaves 4320 over 48 bottles, which is 90.
        Assert.Equal(90m, StockBook.AverageAfterReversal(96m, 95m, line.BaseQuantity, line.BaseUnitCost));
        // Reversing all 48 of 48 bottles leaves nothing to average, so the average stays at 95.
        Assert.Equal(95m, StockBook.AverageAfterReversal(48m, 95m, line.BaseQuantity, line.BaseUnitCost));   // emptied: stays put
        // Only a negative on-hand (−4) gives a correction. Its 2 matches 4 × (2.5 − 2), and the
        // same figures with 4 on hand give 0.
        Assert.Equal(2m, StockBook.CostOfSalesCorrection(-4m, 2m, 2.5m));
        Assert.Equal(0m, StockBook.CostOfSalesCorrection(4m, 2m, 2.5m));
    }

    [Theory]
    [InlineData(53, "2 crates 5 bottles")]
    [InlineData(-31, "-1 crate 1 six 1 bottle")]
    [InlineData(24, "1 crate")]
    [InlineData(0.5, "0.5 bottles")]
    [InlineData(0, "0 bottles")]
    public void Stock_is_shown_in_whole_packs_and_the_bottles_left_over(decimal quantity, string text) =>
        Assert.Equal(text, Tusker.Describe(quantity));

    [Fact]
    public void A_count_in_packs_and_bottles_is_set_against_what_was_expected_and_an_unknown_unit_is_refused()
    {
        // FactorOf ignores case and surrounding spaces. Counted is 2 × 24 + 5 = 53, and 53 − 60 =
        // −7, which is shown as −(6 + 1).
        var line = new StockCountLine { Counted = 2 * Tusker.FactorOf(" Crate ") + 5 * Tusker.FactorOf("BOTTLE"), Expected = 60m };

        Assert.Equal(-7m, line.Difference);
        Assert.Equal("-1 six 1 bottle", Tusker.Describe(line.Difference!.Value));
        // An uncounted line has no difference. It does not read as zero counted.
        Assert.Null(new StockCountLine { Expected = 60m }.Difference);     // not counted is not "none there"
        Assert.Equal("unit_unknown", Assert.Throws<DomainException>(() => Tusker.FactorOf("keg")).Code);
    }

    [Fact]
    public void The_menu_csv_reads_back_what_it_writes_in_any_encoding_a_spreadsheet_saves()
    {
        // The cells include quotes, a comma and a CRLF so that quoting is exercised. Money writes
        // 250.00 as "250" and 12.50 as "12.5".
        List<List<string>> rows = [["category", "name", "price"], ["Beers", "Tusker \"Baridi\", 500ml", MenuCsv.Money(250.00m)], ["Food", "Ugali\r\nna sukuma", MenuCsv.Money(12.50m)]];
        var csv = MenuCsv.Write(rows);

        Assert.Equal(["250", "12.5"], rows.Skip(1).Select(r => r[2]));
        // The same rows come back from UTF-8 with a byte-order mark and from UTF-16 with one.
        Assert.Equal(rows, MenuCsv.Parse(MenuCsv.Decode([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(csv)])));
        Assert.Equal(rows, MenuCsv.Parse(MenuCsv.Decode([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(csv)])));
        Assert.Equal("Café", MenuCsv.Decode([0x43, 0x61, 0x66, 0xE9]));       // code page 1252
        // Cells are trimmed, and blank lines and rows that are entirely empty are dropped.
        Assert.Equal([["a", "b"]], MenuCsv.Parse("\n a , b \n,,\n"));

        // TryMoney trims its input. An empty string succeeds with a null price, and text with
        // words fails.
        Assert.True(MenuCsv.TryMoney(" 12.5 ", out var price) && price == 12.5m);
        Assert.True(MenuCsv.TryMoney("", out price) && price is null);
        Assert.False(MenuCsv.TryMoney("12 bob", out _));
        // TryBool accepts a trimmed "Y" as true and "0" as false.
        Assert.True(MenuCsv.TryBool(" Y ", out var yes) && yes && MenuCsv.TryBool("0", out var no) && !no);
        Assert.False(MenuCsv.TryBool("maybe", out _));
    }

    /// <summary>
    /// Headers match regardless of case, spaces, underscores or hyphens, and known synonyms map to
    /// fields. A bare "price" goes to the default list. A price list is found by its name or by its
    /// place in the template. Anything else maps to ignore.
    /// </summary>
    [Theory]
    [InlineData("Item Name", "name")]
    [InlineData("CATEGORY", "category")]
    [InlineData("short_name", "short_name")]
    [InlineData("Tax rate", "vat_rate")]
    [InlineData("Modifier-Groups", "option_groups")]
    [InlineData("ERPNext item code", "erpnext_item_code")]
    [InlineData("price", "price:Standard")]
    [InlineData("happy hour", "price:Happy Hour")]                 // a price list by its name
    [InlineData("price_list_2_price", "price:Happy Hour")]         // the template's second price
    [InlineData("colour", "ignore")]
    public void Import_columns_are_matched_by_their_header(string header, string field)
    {
        var mapped = MenuImport.AutoMap(header, [Standard, HappyHour], Standard);
        // Price fields hold list ids, so the ids are swapped for names to keep the expected values
        // readable.
        Assert.Equal(field, mapped.Replace(Standard.Id.ToString(), Standard.Name).Replace(HappyHour.Id.ToString(), HappyHour.Name));
    }

    [Fact]
    public void The_import_reads_its_own_template_with_every_column_matched_and_an_xlsx_trimmed_and_padded()
    {
        // The template is written and then read back through the same reader that uploads use.
        var template = MenuFile.Rows(MenuImport.Template());
        var fields = template[0].Select(h => MenuImport.AutoMap(h, [Standard, HappyHour], Standard)).ToList();
        Assert.Equal(3, template.Count);
        Assert.DoesNotContain("ignore", fields);
        // Every template header maps to a field, and no two headers map to the same one.
        Assert.Equal(fields.Count, fields.Distinct().Count());

        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Menu");
        // Column 2 is left empty and row 3 is left blank, to test padding and skipping.
        sheet.Cell(1, 1).Value = "name";
        sheet.Cell(1, 3).Value = "price";
        sheet.Cell(2, 1).Value = " Burger ";
        sheet.Cell(2, 3).Value = 650;
        sheet.Cell(4, 1).Value = "Chips";
        using var file = new MemoryStream();
        book.SaveAs(file);

        var xlsx = file.ToArray();

        // Each row is padded to the header's width and each cell is trimmed. The blank row 3 is
        // dropped, and the number 650 comes back as text.
        Assert.Equal([["name", "", "price"], ["Burger", "", "650"], ["Chips", "", ""]], MenuFile.Rows(xlsx));
        // Half a workbook cannot be read, and that surfaces as a DomainException with code
        // import_errors.
        Assert.Equal("import_errors", Assert.Throws<DomainException>(() => MenuFile.Rows(xlsx[..(xlsx.Length / 2)])).Code);   // a broken upload
    }
}
