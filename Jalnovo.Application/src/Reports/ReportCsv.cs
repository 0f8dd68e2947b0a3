using System.Globalization;
using System.Text;

namespace Jalnovo.Application.Reports;

/// <summary>
/// <see cref="ReportResult"/> → CSV for Excel/Sheets pivoting. Deliberately the whole filtered
/// scope in one file (every day of a range, every group), never a page of it: an owner opening
/// this in a spreadsheet is rebuilding the report off our query, and a partial export would
/// silently report the wrong number. Column order is the report's own column order.
/// </summary>
public static class ReportCsv
{
    /// <summary>UTF-8 with BOM — Excel on Windows mis-reads a BOM-less file as the machine's
    /// codepage.</summary>
    public static byte[] Build(ReportResult result, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Utc;
        var sb = new StringBuilder();
        // A "Table" column is added only when there is more than one table, so readers can tell
        // the rows apart.
        bool multi = result.Tables.Count > 1;
        foreach (ReportTable t in result.Tables)
        {
            // The "Group" column appears if any group has a title. Untitled groups then get an
            // empty value in that column.
            bool grouped = t.Groups.Any(g => g.Title is not null);
            var header = new List<string>();
            if (multi)   header.Add("Table");
            if (grouped) header.Add("Group");
            header.AddRange(t.Columns.Select(c => c.Label));
            sb.AppendLine(string.Join(",", header.Select(Quote)));

            // Only detail rows are written. Group totals, subtotals, table totals and footers are
            // left out so pivots don't double-count.
            foreach (ReportGroup g in t.Groups)
                foreach (ReportRow row in g.Rows)
                {
                    var line = new List<string>();
                    if (multi)   line.Add(t.Title ?? "");
                    if (grouped) line.Add(g.Title ?? "");
                    // A short row is padded with empty values so every line has as many fields as
                    // the header.
                    line.AddRange(t.Columns.Select((c, i) =>
                        ReportFormat.Raw(i < row.Cells.Count ? row.Cells[i] : null, c.Type, zone)));
                    sb.AppendLine(string.Join(",", line.Select(Quote)));
                }
            // Multiple tables are separated by a blank line, and each starts with its own header
            // line.
            if (multi) sb.AppendLine();
        }
        // The BOM is prepended by hand because Encoding.GetBytes never emits a preamble.
        var preamble = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var output = new byte[preamble.Length + body.Length];
        preamble.CopyTo(output, 0);
        body.CopyTo(output, preamble.Length);
        return output;
    }

    private static string Quote(string value)
    {
        // A value that begins with a formula sigil, other than a plain negative number, gets a
        // leading single quote so the spreadsheet reads it as text.
        if (value.Length > 0 && ("=+@".Contains(value[0]) || (value[0] == '-'
            && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))))
            value = "'" + value;
        // Values holding a comma, a quote or a line break are wrapped in quotes, with inner quotes
        // doubled. For example, a"b becomes "a""b".
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
