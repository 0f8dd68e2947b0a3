using Jalnovo.Application.Printing;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Renders a report result to a PDF document: the shared <see cref="SimplePdf"/> writer laid out a table
/// at a time. Columns wrap rather than overflow, and the header, footer and page numbers repeat on every
/// page.
/// </summary>
public static class ReportPdf
{
    private const float Margin = 36f;
    private const float Size = 8.5f;
    private const float LineHeight = 11f;
    private const float Pad = 3f;
    private const float FooterSpace = 30f;

    /// <summary>The report as a PDF document, the same layout on paper as on screen.</summary>
    public static byte[] Build(ReportResult result, string business, TimeZoneInfo zone)
    {
        // More than six columns in any table sets the flag passed to SimplePdf for the whole
        // document, so every page shares one paper size.
        var pdf = new SimplePdf(result.Tables.Any(t => t.Columns.Count > 6));
        var writer = new Writer(pdf, result, business, zone);

        writer.Header();
        foreach (var note in result.Notes)
        {
            writer.Paragraph(note, false);
        }
        foreach (var table in result.Tables)
        {
            writer.Table(table);
        }
        // The empty message appears after the notes and any table headers, so the filters stay
        // visible with it.
        if (result.IsEmpty)
        {
            writer.Paragraph("Nothing to show for these filters.", false);
        }

        // Pages are numbered once the layout knows how many there are, on the page the text belongs to.
        for (var page = 0; page < pdf.PageCount; page++)
        {
            // Writing goes back to each finished page, since the total count is known only once
            // everything is laid out.
            pdf.UsePage(page);
            var label = $"Page {page + 1} of {pdf.PageCount}";
            pdf.Text(
                pdf.PaperWidth - Margin - SimplePdf.Measure(label, 8f, false),
                pdf.PaperHeight - 18f, label, 8f, false);
            pdf.Text(Margin, pdf.PaperHeight - 18f, $"{business} · {result.Title}", 8f, false);
        }

        return pdf.Build();
    }

    /// <summary>Break a line of text into lines of at most <paramref name="width"/> points.</summary>
    public static List<string> Wrap(string text, float width, float size, bool bold)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                // An empty candidate always fits, so a word too long for a whole line begins its own
                // and is broken across several below rather than running off the page.
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (SimplePdf.Measure(candidate, size, bold) <= width)
                {
                    line = candidate;
                    continue;
                }

                if (line.Length > 0)
                {
                    lines.Add(line);
                }
                line = word;
                // The length check stops the loop at one character, so a single glyph wider than
                // the line is written as is instead of looping forever.
                while (SimplePdf.Measure(line, size, bold) > width && line.Length > 1)
                {
                    // Whatever fits goes on one line and the rest is carried to the next, wrapping as well.
                    var fit = 1;
                    // At least one character is always taken, so each pass shortens the remainder
                    // and the loop ends.
                    while (fit < line.Length && SimplePdf.Measure(line[..(fit + 1)], size, bold) <= width)
                    {
                        fit++;
                    }
                    lines.Add(line[..fit]);
                    line = line[fit..];
                }
            }
            // The last line of each paragraph is added even when empty, so a blank line in the
            // text stays a blank line in the output.
            lines.Add(line);
        }
        return lines;
    }

    private sealed class Writer(SimplePdf pdf, ReportResult result, string business, TimeZoneInfo zone)
    {
        private float _y = Margin;

        /// <summary>
        /// Content stops FooterSpace above the bottom margin, leaving room for the line written on
        /// every page later.
        /// </summary>
        private float Bottom => pdf.PaperHeight - Margin - FooterSpace;
        private float Usable => pdf.PaperWidth - 2 * Margin;

        public void Header()
        {
            pdf.Text(Margin, _y + 9f, business, 9f, bold: true);
            // RunAt is converted into the given zone, so the stamp shows that zone's wall-clock
            // time, not the server's.
            var ran = $"Run {TimeZoneInfo.ConvertTime(result.RunAt, zone):d MMM yyyy HH:mm}";
            pdf.Text(pdf.PaperWidth - Margin - SimplePdf.Measure(ran, 9f, false), _y + 9f, ran, 9f, false);
            _y += 28f;

            pdf.Text(Margin, _y, result.Title, 15f, bold: true);
            _y += 8f;
            // The period always comes first, followed by the active filters, all on one wrapped
            // line separated by dots.
            Paragraph(string.Join(" · ", new[] { result.Period }.Concat(result.FilterText)), false);
            _y += 4f;
        }

        public void Paragraph(string text, bool bold)
        {
            foreach (var line in ReportPdf.Wrap(text, Usable, 9f, bold))
            {
                NeedRoom(13f, null);
                _y += 12f;
                pdf.Text(Margin, _y, line, 9f, bold);
            }
        }

        public void Table(ReportTable table)
        {
            var widths = ColumnWidths(table);

            if (table.Title != null)
            {
                // Asks for 60 points although the heading takes 22, so the column header and some
                // rows follow it on the same page.
                NeedRoom(60f, null);    // keep a heading with the area it names
                _y += 18f;
                pdf.Text(Margin, _y, table.Title, LineHeight, bold: true);
                _y += 4f;
            }
            NeedRoom(40f, null);
            ColumnHeader(table, widths);

            foreach (var group in table.Groups)
            {
                if (group.Title != null)
                {
                    GroupHeader(table, widths, group);
                }
                foreach (var row in group.Rows)
                {
                    Row(table, widths, row, false);
                }
                if (group.Subtotal is { } subtotal)
                {
                    Row(table, widths, subtotal, bold: true, ruleAbove: true);
                }
                foreach (var line in group.Footer ?? [])
                {
                    FooterLine(table, widths, line);
                }
            }
            if (table.Totals is { } totals)
            {
                Row(table, widths, totals, bold: true, ruleAbove: true, double_: true);
            }
            foreach (var line in table.Footer ?? [])
            {
                FooterLine(table, widths, line);
            }
            _y += 6f;
        }

        // Widths are fitted to the widest cell in each column, then stretched to the printable area.
        // When the table is wider than the page, fixed columns (numbers, dates) keep their width and the
        // text columns share what is left, so the amounts never wrap but the names do.
        private float[] ColumnWidths(ReportTable table)
        {
            var widths = table.Columns.Select((c, i) =>
            {
                var width = SimplePdf.Measure(c.Label.ToUpperInvariant(), 7f, bold: true);
                // Columns are fitted to a sample of the rows, wide enough for a figure that appears a page in.
                foreach (var group in table.Groups)
                {
                    // Only the first 2000 rows of each group are measured, which bounds the work
                    // on very large groups; a wider value further down wraps instead.
                    foreach (var row in group.Rows.Take(2000).Concat(group.Subtotal is { } s ? [s] : []))
                    {
                        if (i < row.Cells.Count)
                        {
                            width = Math.Max(width, SimplePdf.Measure(
                                ReportFormat.Text(row.Cells[i], c.Type, zone), Size, false));
                        }
                    }
                }
                if (table.Totals is { } t && i < t.Cells.Count)
                {
                    width = Math.Max(width, SimplePdf.Measure(
                        ReportFormat.Text(t.Cells[i], c.Type, zone), Size, bold: true));
                }
                // Pad on both sides plus two points of slack, so a value measured exactly to the
                // width is not broken by rounding.
                return width + 2 * Pad + 2f;
            }).ToArray();

            var fixedColumns = table.Columns.Select(c => c.Type != ColumnType.Text).ToArray();
            var wanted = widths.Sum();

            if (wanted <= Usable)
            {
                // Everything fits: give the spare width to the text columns, which are the ones that
                // wrap, and leave the fixed ones exactly as wide as their longest value.
                var textWanted = widths.Where((_, i) => !fixedColumns[i]).Sum();
                // With no text columns there is nothing to stretch, and dividing by a zero total
                // would fail.
                if (textWanted == 0)
                {
                    return widths;
                }
                var spareWidth = Usable - wanted;
                // Spare width goes to text columns in proportion to their natural width: with 100
                // spare and text widths 60 and 140, they gain 30 and 70.
                return [.. widths.Select((w, i) => fixedColumns[i] ? w : w + spareWidth * w / textWanted)];
            }

            // Too wide: fixed columns are held at their natural width (truncating one would be worse than
            // wrapping), and the text columns absorb the shortfall.
            var fixedWidth = widths.Where((_, i) => fixedColumns[i]).Sum();
            var textNatural = widths.Where((_, i) => !fixedColumns[i]).Sum();
            // Text columns are promised at least 60 points each even when the fixed columns leave
            // less, so the table may then extend past the right margin.
            var left = Math.Max(Usable - fixedWidth,
                60 * fixedColumns.Count(f => !f));
            // Text columns share what is left in proportion to their natural width, with a floor
            // of 50 points each, so the sum can still run past Usable when there are many of them.
            return [.. widths.Select((w, i) =>
                fixedColumns[i] ? w : Math.Max(50f, w / textNatural * left))];
        }

        private void ColumnHeader(ReportTable table, float[] widths)
        {
            var x = Margin;
            _y += 14f;
            int tallest;
            for (int i = 0; i < table.Columns.Count; i++)
            {
                var lines = ReportPdf.Wrap(table.Columns[i].Label.ToUpperInvariant(), widths[i] - 2 * Pad, 7f, bold: true);
                for (int line = 0; line < lines.Count; line++)
                {
                    Cell(x, widths[i], _y + line * 9, lines[line], 7f, bold: true, right: table.Columns[i].RightAligned);
                }
                x += widths[i];
            }
            // Labels are wrapped a second time to learn the tallest header, and the rule is drawn
            // beneath it.
            tallest = Math.Max(1, table.Columns.Select((c, i) =>
                ReportPdf.Wrap(c.Label.ToUpperInvariant(), widths[i] - 2 * Pad, 7f, true).Count).Max());
            // One line is already counted by the 14 added above; each extra header line adds 9
            // points.
            _y += (tallest - 1) * 9 + 4;
            pdf.Line(Margin, _y, Margin + widths.Sum(), _y, 0.75f);
        }

        private void GroupHeader(ReportTable table, float[] widths, ReportGroup group)
        {
            var amount = group.Total is { } total ? ReportFormat.Money(total) : null;
            // The title is allowed up to half the width and wraps within it, so a long name does not
            // run into the total.
            var titleWidth = Math.Max(widths[0], widths.Sum() / 2) - 2 * Pad;
            var lines = ReportPdf.Wrap(group.Title + (group.Subtitle != null ? " · " + group.Subtitle : ""),
                titleWidth, Size, bold: true);
            var height = lines.Count * LineHeight + 2 * Pad + 2f;
            // The extra 22 points keep room for the column header and a first row, so a heading is
            // not left alone at the foot of a page.
            NeedRoom(height + 22f, table, widths);
            pdf.Fill(Margin, _y + 1f, widths.Sum(), height, 0.92f);
            for (int i = 0; i < lines.Count; i++)
            {
                pdf.Text(Margin + Pad, _y + 3f + 9f + i * LineHeight, lines[i], Size, bold: true);
            }
            if (amount != null)
            {
                pdf.Text(Margin + widths.Sum() - Pad - SimplePdf.Measure(amount, Size, bold: true), _y + 3f + 9f,
                    amount, Size, bold: true);
            }
            _y += height;
        }

        private void Row(ReportTable table, float[] widths, ReportRow row, bool bold,
            bool ruleAbove = false, bool double_ = false)
        {
            var lines = table.Columns.Select((c, i) => ReportPdf.Wrap(
                ReportFormat.Text(i < row.Cells.Count ? row.Cells[i] : null, c.Type, zone),
                widths[i] - 2 * Pad, Size, bold)).ToList();
            var height = lines.Max(c => c.Count) * LineHeight + 2 * Pad;
            // A row is never split across pages; when it does not fit, a new page starts and the
            // column header is repeated before it.
            NeedRoom(height, table, widths);

            if (ruleAbove)
            {
                pdf.Line(Margin, _y + 1f, Margin + widths.Sum(), _y + 1f, 0.5f);
                if (double_)
                {
                    pdf.Line(Margin, _y + 3f, Margin + widths.Sum(), _y + 3f, 0.5f);
                }
            }

            var x = Margin;
            for (int i = 0; i < lines.Count; i++)
            {
                for (int line = 0; line < lines[i].Count; line++)
                {
                    Cell(x, widths[i], _y + Pad + 9f + line * LineHeight, lines[i][line],
                        Size, bold, table.Columns[i].RightAligned);
                }
                x += widths[i];
            }
            _y += height;

            // Plain rows get a hairline underneath; bold subtotals and totals do not, as they
            // already carry a rule above.
            if (!bold)
            {
                pdf.Line(Margin, _y, Margin + widths.Sum(), _y, 0.2f);
            }
        }

        private void FooterLine(ReportTable table, float[] widths, string text)
        {
            foreach (var line in ReportPdf.Wrap(text, widths.Sum() - 2 * Pad, 8f, false))
            {
                NeedRoom(LineHeight, table, widths);
                _y += LineHeight;
                pdf.Text(Margin + Pad, _y, line, 8f, bold: false);
            }
            _y += 3f;
        }

        private void Cell(float x, float width, float y, string text, float size, bool bold, bool right)
        {
            // Text is held inside its column: right-aligned against the inside edge, so a figure sits
            // flush with the column beside it however wide either one is.
            var at = right ? x + width - Pad - SimplePdf.Measure(text, size, bold) : x + Pad;
            pdf.Text(at, y, text, size, bold);
        }

        private void NeedRoom(float height, ReportTable? table, float[]? widths = null)
        {
            if (_y + height <= Bottom)
            {
                return;
            }
            // The new page starts again at the top margin; the footer band is left free for the
            // page number and title written once layout ends.
            pdf.NewPage();
            _y = Margin;
            if (table != null && widths != null)
            {
                ColumnHeader(table, widths);
            }
        }
    }
}
