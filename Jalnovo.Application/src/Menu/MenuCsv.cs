using System.Globalization;
using System.Text;

namespace Jalnovo.Application.Menu;

/// <summary>The menu's CSV: the export writes it, the import reads it back, and money is
/// always written the same way so a round trip changes nothing.</summary>
public static class MenuCsv
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Uploaded bytes to text: UTF-8 (with or without its mark) or UTF-16 by its mark;
    /// anything else is what spreadsheet programs save on Windows, code page 1252.</summary>
    public static string Decode(byte[] file)
    {
        if (file.AsSpan().StartsWith<byte>([0xEF, 0xBB, 0xBF])) return Encoding.UTF8.GetString(file, 3, file.Length - 3);
        if (file.AsSpan().StartsWith<byte>([0xFF, 0xFE])) return Encoding.Unicode.GetString(file, 2, file.Length - 2);
        if (file.AsSpan().StartsWith<byte>([0xFE, 0xFF])) return Encoding.BigEndianUnicode.GetString(file, 2, file.Length - 2);
        try { return StrictUtf8.GetString(file); }
        catch (DecoderFallbackException) { return CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(file); }
    }

    /// <summary>Rows of trimmed cells. Quoted cells may hold commas, quotes ("") and line
    /// breaks; rows with nothing in them are dropped.</summary>
    public static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString().Trim()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else cell.Append(c);
        }
        EndRow();
        return rows;

        void EndRow()
        {
            row.Add(cell.ToString().Trim());
            cell.Clear();
            if (row.Any(x => x.Length > 0)) rows.Add(row);
            row = [];
        }
    }

    /// <summary>CSV text, one line per row; a cell with a comma, quote or line break is quoted.</summary>
    public static string Write(IEnumerable<IReadOnlyList<string>> rows)
    {
        var text = new StringBuilder();
        foreach (var row in rows)
            text.Append(string.Join(',', row.Select(Quote))).Append("\r\n");
        return text.ToString();

        static string Quote(string cell) =>
            cell.IndexOfAny([',', '"', '\r', '\n']) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>An amount as the file carries it: invariant, no grouping, no trailing zeros (250, 12.5).</summary>
    public static string Money(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Reads an amount; an empty cell is valid and gives null.</summary>
    public static bool TryMoney(string text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    /// <summary>yes/no, also y/n, true/false and 1/0, in any case.</summary>
    public static bool TryBool(string text, out bool value)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "yes" or "y" or "true" or "1": value = true; return true;
            case "no" or "n" or "false" or "0": value = false; return true;
            default: value = false; return false;
        }
    }
}
