using ClosedXML.Excel;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Menu;

/// <summary>An uploaded menu file → rows, whether it's a CSV export or the
/// .xlsx a kitchen team already keeps. Trims every cell: spreadsheets hide
/// trailing spaces — and a "Burger " is not a "Burger".</summary>
public static class MenuFile
{
    public static List<List<string>> Rows(byte[] file)
    {
        if (!IsXlsx(file)) return MenuCsv.Parse(MenuCsv.Decode(file));
        try
        {
            using var workbook = new XLWorkbook(new MemoryStream(file));
            // Only the first worksheet is read; RangeUsed is null when that sheet is empty.
            var sheet = workbook.Worksheets.First().RangeUsed();
            if (sheet is null) return [];
            // One width for all rows, so a short row comes back padded with empty cells.
            var width = sheet.LastColumn().ColumnNumber();
            // Rows whose cells are all blank after trimming are dropped.
            return sheet.Rows()
                .Select(r => Enumerable.Range(1, width).Select(c => r.Cell(c).GetFormattedString().Trim()).ToList())
                .Where(r => r.Any(c => c.Length > 0))
                .ToList();
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or InvalidOperationException
                                       or FormatException or System.Xml.XmlException)
        {
            // Only these read failures become this message; any other exception passes through.
            throw new DomainException("That Excel file can't be read. Save it again as .xlsx or CSV.", "import_errors");
        }
    }

    /// <summary>Zip container — the file starts "PK".</summary>
    public static bool IsXlsx(byte[] file) =>
        file.Length > 4 && file[0] == 0x50 && file[1] == 0x4B && file[2] == 0x03 && file[3] == 0x04;
}
