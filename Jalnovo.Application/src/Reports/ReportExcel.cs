/*
 * Builds an .xlsx workbook from a report result, writing every table onto a single worksheet in
 * one top-down pass. One row cursor advances with each write, so headers, group bands, rows,
 * subtotals, footers and totals land in exactly the order they are emitted. WriteRow places typed
 * cell values with number and date formats, SheetName turns the report title into a name the
 * workbook accepts, and ReportFormat supplies culture-independent text for screens and CSV.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace Jalnovo.Application.Reports;

/// <summary>
/// <see cref="ReportResult"/> → .xlsx. A header block (title, period, filters, run time, notes),
/// then one section per table: column headers, grouped rows with their subtotals and footers,
/// and the table totals.
/// </summary>
public static class ReportExcel
{
    /// <summary>
    /// Positive amounts show with grouping and two decimals; negatives use the second section, in
    /// red with a leading minus.
    /// </summary>
    private const string MoneyFormat = "\"KSh\" #,##0.00;[Red]-\"KSh\" #,##0.00";

    public static byte[] Build(ReportResult result, TimeZoneInfo? zone = null)
    {
        // Both the run time and every DateTimeOffset cell are shown as wall-clock time in this
        // zone.
        zone ??= TimeZoneInfo.Utc;
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add(SheetName(result.Title));
        // One-based row cursor shared by the whole build; each write that takes a row must advance
        // it, or the next write overwrites that row.
        int r = 1;

        sheet.Cell(r, 1).Value = result.Title;
        sheet.Cell(r, 1).Style.Font.Bold = true;
        sheet.Cell(r, 1).Style.Font.FontSize = 14;
        r++;
        sheet.Cell(r++, 1).Value = "Period: " + result.Period;
        foreach (string f in result.FilterText) sheet.Cell(r++, 1).Value = f;
        sheet.Cell(r++, 1).Value = $"Run {TimeZoneInfo.ConvertTime(result.RunAt, zone):d MMM yyyy HH:mm}";
        foreach (string note in result.Notes) sheet.Cell(r++, 1).Value = note;
        // Leaves a blank row between the header block and the first table.
        r++;

        // Widest column count over all tables; the column sizing loop below covers only this many
        // columns.
        int width = 1;
        bool frozen = false;
        foreach (ReportTable t in result.Tables)
        {
            width = Math.Max(width, t.Columns.Count);
            if (t.Title is not null)
            {
                sheet.Cell(r, 1).Value = t.Title;
                sheet.Cell(r, 1).Style.Font.Bold = true;
                sheet.Cell(r, 1).Style.Font.FontSize = 12;
                r++;
            }
            for (int c = 0; c < t.Columns.Count; c++)
            {
                var cell = sheet.Cell(r, c + 1);
                cell.Value = t.Columns[c].Label;
                cell.Style.Font.Bold = true;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                if (t.Columns[c].RightAligned) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            // Freezes only through the first table's header row, so later tables' headers scroll
            // with the data.
            if (!frozen) { sheet.SheetView.FreezeRows(r); frozen = true; }
            r++;

            foreach (ReportGroup g in t.Groups)
            {
                if (g.Title is not null)
                {
                    // The shaded band spans just this table's columns, not the sheet width.
                    var band = sheet.Range(r, 1, r, t.Columns.Count);
                    band.Style.Font.Bold = true;
                    band.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDEDEA");
                    sheet.Cell(r, 1).Value = g.Title;
                    // With two columns, column 2 is the last column, which holds the group total,
                    // so the subtitle is written only when there are three or more.
                    if (g.Subtitle is not null && t.Columns.Count > 2) sheet.Cell(r, 2).Value = g.Subtitle;
                    // The group total always gets the money format, whatever the last column's
                    // type.
                    if (g.Total is { } gt) { var cell = sheet.Cell(r, t.Columns.Count); cell.Value = gt; cell.Style.NumberFormat.Format = MoneyFormat; }
                    r++;
                }
                foreach (ReportRow row in g.Rows) WriteRow(sheet, r++, t.Columns, row, bold: false, zone);
                if (g.Subtotal is { } sub) WriteRow(sheet, r++, t.Columns, sub, bold: true, zone);
                foreach (string f in g.Footer ?? Array.Empty<string>())
                { sheet.Cell(r, 1).Value = f; sheet.Cell(r++, 1).Style.Font.Italic = true; }
            }
            if (t.Totals is { } tot)
            {
                WriteRow(sheet, r, t.Columns, tot, bold: true, zone);
                // A double top border sets the totals row apart from the last group.
                sheet.Range(r, 1, r, t.Columns.Count).Style.Border.TopBorder = XLBorderStyleValues.Double;
                r++;
            }
            foreach (string f in t.Footer ?? Array.Empty<string>()) sheet.Cell(r++, 1).Value = f;
            // Blank row separating this table from the next.
            r++;
        }

        for (int c = 1; c <= width; c++)
        {
            var col = sheet.Column(c);
            // Sizing starts at the first table row: title, period, run and blank rows plus filters
            // and notes sum to 5+F+N, e.g. one filter and no notes gives row 6, so long header
            // text doesn't widen the columns.
            col.AdjustToContents(result.Notes.Count + result.FilterText.Count + 5, r);
            // Very long content is capped at width 60 and wrapped instead of stretching the
            // column.
            if (col.Width > 60) { col.Width = 60; col.Style.Alignment.WrapText = true; }
        }

        // The workbook is saved to memory and returned as bytes; nothing is written to disk.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes only up to the shorter of columns and cells, so missing trailing cells stay empty. A
    /// null cell keeps no value but still takes alignment and bold.
    /// </summary>
    private static void WriteRow(IXLWorksheet sheet, int row, IReadOnlyList<ReportColumn> columns,
        ReportRow r, bool bold, TimeZoneInfo zone)
    {
        for (int c = 0; c < columns.Count && c < r.Cells.Count; c++)
        {
            var cell = sheet.Cell(row, c + 1);
            var type = columns[c].Type;
            switch (r.Cells[c])
            {
                case null: break;
                case decimal d:
                    // Excel's percent format multiplies by 100, so a value of 12.5 is stored as
                    // 0.125 and displays as 12.5%.
                    cell.Value = type == ColumnType.Percent ? d / 100m : d;
                    cell.Style.NumberFormat.Format = type switch
                    {
                        ColumnType.Money      => MoneyFormat,
                        ColumnType.Percent    => "0.0%",
                        _                     => "#,##0.###",
                    };
                    break;
                // Ints get no number format and show as Excel's default.
                case int i: cell.Value = i; break;
                case long l:
                    cell.Value = l;
                    // Ticket numbers show with a literal hash prefix and no grouping, e.g. 1042 as
                    // #1042; other longs are grouped.
                    cell.Style.NumberFormat.Format = type == ColumnType.Ticket ? "\"#\"0" : "#,##0";
                    break;
                // A date-only value is stored as midnight of that day.
                case DateOnly d: cell.Value = d.ToDateTime(TimeOnly.MinValue); cell.Style.DateFormat.Format = "d mmm yyyy"; break;
                // After conversion to the zone, the offset is dropped so Excel shows the local
                // wall time.
                case DateTimeOffset d: cell.Value = TimeZoneInfo.ConvertTime(d, zone).DateTime;
                    cell.Style.DateFormat.Format = type == ColumnType.Time ? "hh:mm" : "d mmm yyyy hh:mm"; break;
                case bool b: cell.Value = b ? "Yes" : "No"; break;
                // Any other type falls back to its invariant-culture string as text.
                default: cell.Value = Convert.ToString(r.Cells[c], CultureInfo.InvariantCulture)!; break;
            }
            if (columns[c].RightAligned) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (bold) cell.Style.Font.Bold = true;
        }
    }

    private static string SheetName(string title)
    {
        // Sheet names can't hold :\/?*[] and max 31 — report titles contain punctuation.
        var clean = new string(title.Where(c => !":\\/?*[]".Contains(c)).ToArray());
        // Forbidden characters are stripped first, then the result is cut to 31, e.g. "Sales:
        // Q1/Q2" becomes "Sales Q1Q2"; a title made only of those characters falls back to
        // "Report".
        return clean.Length > 31 ? clean[..31] : clean.Length == 0 ? "Report" : clean;
    }
}

/// <summary>
/// Formatting a raw cell value for one display column. Text is rendered under the invariant
/// culture so the output doesn't depend on where the server runs.
/// </summary>
public static class ReportFormat
{
    /// <summary>
    /// Cached once and shared by all formatting below.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>For screens and PDF cells: money is grouped, percents carry their sign,
    /// booleans read as words, counters and ticket numbers keep their integer value.</summary>
    public static string Text(object? value, ColumnType type, TimeZoneInfo zone) => value switch
    {
        null                       => "",
        string s                   => s,
        decimal d when type == ColumnType.Percent   => d.ToString("0.#", Invariant) + "%",
        decimal d when type == ColumnType.Quantity  => d.ToString("#,##0.###", Invariant),
        decimal d                                   => d.ToString("#,##0.##", Invariant),
        int i                                       => i.ToString("#,##0", Invariant),
        long l when type == ColumnType.Ticket       => "#" + l.ToString(Invariant),
        long l                                      => l.ToString("#,##0", Invariant),
        DateOnly d                                  => d.ToString("ddd d MMM yyyy", Invariant),
        DateTimeOffset d when type == ColumnType.Time => TimeZoneInfo.ConvertTime(d, zone).ToString("HH:mm", Invariant),
        DateTimeOffset d                            => TimeZoneInfo.ConvertTime(d, zone).ToString("d MMM HH:mm", Invariant),
        bool b                                      => b ? "Yes" : "No",
        _                                           => Convert.ToString(value, Invariant) ?? "",
    };

    /// <summary>Raw export cell: dates stay ISO, numbers stay unformatted, no grouping — the CSV
    /// is meant for Excel/Sheets to work with.</summary>
    public static string Raw(object? value, ColumnType type, TimeZoneInfo zone) => value switch
    {
        null                  => "",
        string s              => s,
        decimal d             => d.ToString("0.############################", Invariant),
        int i                 => i.ToString(Invariant),
        long l                => l.ToString(Invariant),
        DateOnly d            => d.ToString("yyyy-MM-dd", Invariant),
        DateTimeOffset d      => TimeZoneInfo.ConvertTime(d, zone).ToString("yyyy-MM-dd HH:mm", Invariant),
        bool b                => b ? "yes" : "no",
        _                     => Convert.ToString(value, Invariant) ?? "",
    };

    /// <summary>Grouped amount with up to two decimals.</summary>
    public static string Money(decimal amount) => amount.ToString("#,##0.##", Invariant);
}
