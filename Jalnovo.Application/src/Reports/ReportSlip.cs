/*
 * Turns a report result into a receipt-width print document. Build drives one ReceiptBuilder in
 * order: a centred header (business, title, period, filters, run time), then, for each table, its
 * groups, rows, subtotals, totals and footers between separators, ending with a cut. Row lays out
 * a single row.
 */
namespace Jalnovo.Application.Reports;

using Jalnovo.Application.Printing;

/// <summary>
/// Paper rendering of a report result: the same <see cref="ReportResult" /> the screen and the PDF get, built for a
/// receipt width.
/// </summary>
public static class ReportSlip
{
    public static PrintDocument Build(ReportResult result, string business, TimeZoneInfo zone, int columns, bool cut = true)
    {
        var slip = new ReceiptBuilder(columns, cut).Text(business, TextStyle.Bold | TextStyle.Center)
            .Text(result.Title.ToUpperInvariant(), TextStyle.Bold | TextStyle.Center).Text(result.Period, TextStyle.Center);

        foreach (var filter in result.FilterText)
            slip.Text(filter, TextStyle.Center);

        // RunAt is converted into the given zone before formatting, so the printed time is local
        // to that zone.
        slip.Text($"Run {TimeZoneInfo.ConvertTime(result.RunAt, zone):d MMM yyyy HH:mm}", TextStyle.Center);

        foreach (var note in result.Notes)
            slip.Text(note, TextStyle.None);

        slip.Separator('-');

        foreach (var table in result.Tables)
        {
            if (table.Title is not null)
                slip.Text(table.Title.ToUpperInvariant(), TextStyle.Bold);

            foreach (var group in table.Groups)
            {
                // An untitled group gets no heading here and no closing dotted separator below, so
                // its rows follow the previous content directly.
                if (group.Title is not null)
                    slip.Columns2(group.Title + (group.Subtitle is not null ? " (" + group.Subtitle + ")" : ""),
                        group.Total is { } t ? ReportFormat.Money(t) : "", TextStyle.Bold);

                foreach (var row in group.Rows)
                    Row(slip, table, row, zone);

                if (group.Subtotal is { } subtotal)
                    Row(slip, table, subtotal, zone, TextStyle.Bold);

                foreach (var sentence in group.Footer ?? [])
                    slip.Text(sentence, TextStyle.None);

                if (group.Title is not null)
                    slip.Separator('.');
            }

            if (table.Totals is { } totals)
            {
                slip.Separator('-');
                Row(slip, table, totals, zone, TextStyle.Bold);
            }

            foreach (var sentence in table.Footer ?? [])
                slip.Text(sentence, TextStyle.None);

            slip.Separator('-');
        }

        // This message comes after any tables and does not replace them.
        if (result.IsEmpty)
            slip.Text("Nothing to show.", TextStyle.None);

        return slip.Cut().Build();
    }

    /// <summary>
    /// One row: with at most one right-aligned value it fits on one line, quantity first and the text-column values
    /// joined by spaces; otherwise the text goes on its own line and every right-aligned value follows on a labelled line.
    /// </summary>
    private static void Row(ReceiptBuilder b, ReportTable table, ReportRow row, TimeZoneInfo zone, TextStyle style = TextStyle.None)
    {
        // A row with fewer cells than the table has columns gets null for the missing ones, which
        // ReportFormat.Text formats by column type.
        string Cell(int i) => ReportFormat.Text(i < row.Cells.Count ? row.Cells[i] : null, table.Columns[i].Type, zone);

        var indexed = table.Columns.Select((c, i) => (Column: c, Index: i)).ToList();
        // Only the first quantity column counts; -1 means there is none.
        var quantity = indexed.Where(x => x.Column.Type == ColumnType.Quantity).Select(x => x.Index).DefaultIfEmpty(-1).First();
        // The quantity column is left out even when right-aligned, so it does not by itself force
        // the multi-line layout.
        var right = indexed.Where(x => x.Column.RightAligned && x.Index != quantity).Select(x => x.Index).ToList();
        var left = string.Join(" ",
            indexed.Where(x => !x.Column.RightAligned).Select(x => Cell(x.Index)).Where(t => t.Length > 0));

        if (right.Count <= 1)
        {
            // Example: with columns Name, Qty (quantity, right-aligned) and Amount
            // (right-aligned), right holds only Amount, giving "2 x Coffee" with the amount on the
            // right.
            var label = (quantity >= 0 && Cell(quantity) is { Length: > 0 } q ? q + " x " : "") + left;

            b.Columns2(label, right.Count == 1 ? Cell(right[0]) : "", style);
            return;
        }

        b.Text(left, style | TextStyle.Bold);

        // This loop includes the quantity column again, because it walks every right-aligned
        // column; empty values are skipped.
        foreach (var i in indexed.Where(x => x.Column.RightAligned).Select(x => x.Index))
        {
            var value = Cell(i);

            if (value is { Length: > 0 })
                b.Columns2("  " + table.Columns[i].Label, value, style);
        }
    }
}
