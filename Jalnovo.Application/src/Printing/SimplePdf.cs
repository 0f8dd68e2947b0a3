using System.Globalization;
using System.Text;

namespace Jalnovo.Application.Printing;

/// <summary>
/// A small A4 PDF writer: text in Helvetica and Helvetica-Bold (the PDF base fonts, so nothing is
/// embedded), lines, boxes and grey fills. Coordinates are points from the top-left corner, y going
/// down; a text's y is its baseline. Every page stays open until <see cref="Build"/>, so a caller can
/// go back with <see cref="UsePage"/> and add page numbers once it knows how many there are.
/// </summary>
public sealed class SimplePdf
{
    private readonly List<StringBuilder> _pages = [];
    private StringBuilder _page;

    /// <param name="landscape">A4 on its side, for wide tables.</param>
    public SimplePdf(bool landscape = false)
    {
        PaperWidth = landscape ? 841.89f : 595.28f;
        PaperHeight = landscape ? 595.28f : 841.89f;
        _page = new StringBuilder();
        _pages.Add(_page);
    }

    public float PaperWidth { get; }
    public float PaperHeight { get; }
    public int PageCount => _pages.Count;

    /// <summary>Starts a new page and draws on it from now on.</summary>
    public void NewPage()
    {
        _page = new StringBuilder();
        _pages.Add(_page);
    }

    /// <summary>Draws on page <paramref name="index"/> (from 0) again.</summary>
    public void UsePage(int index) => _page = _pages[index];

    public void Text(float x, float y, string text, float size, bool bold = false) =>
        _page.Append(CultureInfo.InvariantCulture, $"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(PaperHeight - y)} Td (")
            .Append(Escape(text)).Append(") Tj ET\n");

    public void Line(float x1, float y1, float x2, float y2, float width = 0.5f) =>
        _page.Append(CultureInfo.InvariantCulture,
            $"{N(width)} w {N(x1)} {N(PaperHeight - y1)} m {N(x2)} {N(PaperHeight - y2)} l S\n");

    /// <summary>A stroked rectangle, e.g. a box to write a count in.</summary>
    public void Box(float x, float y, float width, float height) =>
        _page.Append(CultureInfo.InvariantCulture, $"0.5 w {N(x)} {N(PaperHeight - y - height)} {N(width)} {N(height)} re S\n");

    /// <summary>A filled rectangle in a grey from 0 (black) to 1 (white); later drawing stays black.</summary>
    public void Fill(float x, float y, float width, float height, float gray) =>
        _page.Append(CultureInfo.InvariantCulture,
            $"q {N(gray)} g {N(x)} {N(PaperHeight - y - height)} {N(width)} {N(height)} re f Q\n");

    /// <summary>How wide <paramref name="text"/> prints at <paramref name="size"/> points.</summary>
    public static float Measure(string text, float size, bool bold = false)
    {
        var widths = bold ? BoldWidths : RegularWidths;
        var total = 0;
        foreach (var b in Encode(text))
            total += b is >= 32 and <= 126 ? widths[b - 32] : OtherWidths.GetValueOrDefault(b, (short)556);
        return total * size / 1000f;
    }

    public byte[] Build()
    {
        var body = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) { var bytes = Encoding.Latin1.GetBytes(s); body.Write(bytes); }
        void Object(string content) { offsets.Add(body.Position); Write($"{offsets.Count} 0 obj\n{content}\nendobj\n"); }

        Write("%PDF-1.4\n");
        // 1 catalog, 2 page tree, 3 and 4 fonts, then a page and its content for each page.
        var kids = string.Join(" ", Enumerable.Range(0, _pages.Count).Select(i => $"{5 + i * 2} 0 R"));
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        for (var i = 0; i < _pages.Count; i++)
        {
            Object($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PaperWidth)} {N(PaperHeight)}] " +
                   $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + i * 2} 0 R >>");
            var content = _pages[i].ToString();
            Object($"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}endstream");
        }

        var xref = body.Position;
        var table = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        table.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Write(table.ToString());
        return body.ToArray();
    }

    private static string N(float value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The text in the fonts' WinAnsi encoding, written as a PDF string literal.</summary>
    private static string Escape(string text)
    {
        var s = new StringBuilder();
        foreach (var b in Encode(text))
            s.Append(b is (byte)'(' or (byte)')' or (byte)'\\' ? "\\" + (char)b : ((char)b).ToString());
        return s.ToString();
    }

    /// <summary>WinAnsi bytes: Latin-1 as it is, the typographic marks in 0x80–0x9F, anything else '?'.</summary>
    private static IEnumerable<byte> Encode(string text)
    {
        foreach (var c in text ?? "")
            yield return c switch
            {
                '\u2212' => (byte)'-',
                '\u20AC' => 0x80, '\u2026' => 0x85, '\u2018' => 0x91, '\u2019' => 0x92, '\u201C' => 0x93,
                '\u201D' => 0x94, '\u2022' => 0x95, '\u2013' => 0x96, '\u2014' => 0x97,
                _ when c is >= ' ' and <= '~' || c is >= '\u00A0' and <= '\u00FF' => (byte)c,
                _ => (byte)'?',
            };
    }

    // Advance widths of the base fonts in 1/1000 em, characters 32 to 126.
    private static readonly short[] RegularWidths =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    private static readonly short[] BoldWidths =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    /// <summary>The marks outside ASCII whose width isn't a digit's.</summary>
    private static readonly Dictionary<byte, short> OtherWidths = new()
    {
        [0x85] = 1000, [0x91] = 222, [0x92] = 222, [0x93] = 333, [0x94] = 333, [0x95] = 350, [0x97] = 1000,
        [0xA0] = 278, [0xB7] = 278, [0xD7] = 584,
    };
}
