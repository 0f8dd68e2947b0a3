using System.Globalization;
using System.Text;

namespace Jalnovo.Application.Printing;

/// <summary>Styling for a block of text.</summary>
[Flags]
public enum TextStyle
{
    /// <summary>Plain text.</summary>
    None = 0,

    /// <summary>Emphasised text.</summary>
    Bold = 1,

    /// <summary>Text taller than one line.</summary>
    DoubleHeight = 2,

    /// <summary>Text wider than one column.</summary>
    DoubleWidth = 4,

    /// <summary>Text centred on the line.</summary>
    Center = 8,

    /// <summary>Text in the printer's smaller font.</summary>
    Small = 16,
}

/// <summary>
/// Builds a receipt as both ESC/POS bytes and a text preview of the same page.
/// </summary>
public sealed class ReceiptBuilder
{
    /// <summary>
    /// Characters per line for a paper width. These counts match Font A / 12 x 24.
    /// </summary>
    /// <param name="paperWidthMm">Printer paper width: 58 or 80.</param>
    public static int ColumnsFor(int paperWidthMm) => paperWidthMm == 58 ? 32 : 42;

    /// <summary>
    /// Printable logo width in pixels: 256 on 58 mm paper, 384 otherwise.
    /// </summary>
    public static int LogoWidthFor(int paperWidthMm) => paperWidthMm == 58 ? 256 : 384;

    /// <summary>The text that marks a printed sheet as a rehearsal, not a receipt.</summary>
    public const string TrainingBanner = "TRAINING - NOT A RECEIPT";

    /// <summary>
    /// Starts a builder for a given number of monospace columns.
    /// </summary>
    /// <param name="cut">False when the print is one of a long run of duplicates - a
    /// single cut at the end is all the paper wants.</param>
    public ReceiptBuilder(int columns, bool cut = true)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 16);

        Columns = columns;
        _cut = cut;
        Write(Init);
    }

    /// <summary>Characters per line at normal size.</summary>
    public int Columns { get; }

    /// <summary>Adds a block of text, wrapped to the paper width, with a style applied.</summary>
    public ReceiptBuilder Text(string text, TextStyle style = TextStyle.None)
    {
        SetStyle(style);

        // Double-width characters take two columns each, so wrapping at half the columns keeps a
        // line on the paper. Example: 42 columns wrap wide text at 21.
        var wide = style.HasFlag(TextStyle.DoubleWidth);
        var width = wide ? Columns / 2 : Columns;

        foreach (var line in Wrap(text, width))
        {
            WriteText(line);
            Write(Lf);
            _text.AppendLine(style.HasFlag(TextStyle.Center) ? CenterPad(line, wide) : line);
        }

        // Putting the style back to plain every time is what stops one emphasised line
        // turning everything after it into bold.
        SetStyle(TextStyle.None);

        return this;
    }

    /// <summary>
    /// Left-aligned and right-aligned text on one line - "Ticket" / "1.500 TZS".
    /// </summary>
    /// <remarks>
    /// They fill the width together. If a price ends the line it stays on the right.
    /// </remarks>
    public ReceiptBuilder Columns2(string left, string right, TextStyle style = TextStyle.None)
    {
        // The two sides are padded against the full column count, so wide or small
        // characters would throw the right side off its edge.
        style &= ~(TextStyle.DoubleWidth | TextStyle.Small);

        // One space separates the sides. Example: 42 columns and "1.500 TZS" (9 chars) leave 32
        // for the left.
        var space = Columns - right.Length - 1;
        // Below 8 characters the left side would wrap nearly one word per line, so the two are
        // printed on separate lines instead.
        if (space < 8)
        {
            // Too long to share a line, so the left side just wraps above the right.
            return Text(left, style).Text(right.PadLeft(Columns), style);
        }

        // Wrapping to the space keeps every left line short enough for the right side to fit after
        // its padding.
        var wrapped = Wrap(left, space).ToList();
        SetStyle(style);

        for (var i = 0; i < wrapped.Count; i++)
        {
            // The right side sits on the last line of the left side, which is when the
            // name is long enough to need two lines.
            var line = i == wrapped.Count - 1 ? wrapped[i].PadRight(space) + " " + right : wrapped[i];

            WriteText(line);
            Write(Lf);
            _text.AppendLine(line);
        }

        SetStyle(TextStyle.None);

        return this;
    }

    /// <summary>Adds a full-width rule of dashes or equals signs.</summary>
    public ReceiptBuilder Separator(char c = '-')
    {
        var line = new string(c, Columns);
        WriteText(line);
        Write(Lf);
        _text.AppendLine(line);

        return this;
    }

    /// <summary>Feeds between one and ten blank lines.</summary>
    public ReceiptBuilder Feed(int lines = 1)
    {
        // ESC d takes a single byte; the clamp also keeps a template value like "@feed 0" or
        // "@feed 500" within 1 to 10.
        lines = Math.Clamp(lines, 1, 10);
        Write(new byte[] { 0x1B, 0x64, (byte)lines });

        for (var i = 0; i < lines; i++)
        {
            _text.AppendLine();
        }

        return this;
    }

    /// <summary>
    /// Cuts the paper, or when cutting is off feeds it clear and marks a tear line in
    /// the text view.
    /// </summary>
    public ReceiptBuilder Cut()
    {
        if (_cut)
        {
            Write(CutPaper);
            _text.AppendLine(CenterPad("[cut]"));
        }
        else
        {
            Feed(4);
            _text.AppendLine(new string('.', Columns));
        }

        return this;
    }

    /// <summary>
    /// Kicks the cash drawer. Printers without a drawer port ignore it.
    /// </summary>
    public ReceiptBuilder OpenDrawer()
    {
        Write(DrawerPulse);
        _text.AppendLine(CenterPad("[open drawer]"));

        return this;
    }

    /// <summary>
    /// Prints a column ruler (1234567890 repeated to the paper width).
    /// </summary>
    public ReceiptBuilder Ruler()
    {
        // Position i shows (i + 1) mod 10, so column 10 shows 0 and the count restarts at 1.
        var ruler = string.Concat(Enumerable.Range(0, Columns).Select(i => (char)('0' + (i + 1) % 10)));

        return Text(ruler);
    }

    /// <summary>
    /// Prints the tenant logo at its natural size, centred on the head. Does nothing
    /// for a null image, so the caller can pass the latest logo unchecked.
    /// </summary>
    public ReceiptBuilder Logo(MonoBitmap? logo)
    {
        if (logo is null)
        {
            return this;
        }

        // Centre the bitmap, print it, then put the alignment back or every line after
        // it sits in the middle.
        Write(new byte[] { 0x1B, 0x61, 1 });

        var per = logo.BytesPerRow;

        // GS v 0 in normal mode: width in bytes then height in dots, each as a low byte then a
        // high byte. Example: width 384 gives 48 bytes per row, written as 48, 0.
        Write(new byte[]
        {
            0x1D, 0x76, 0x30, 0,
            (byte)(per & 0xFF), (byte)(per >> 8),
            (byte)(logo.Height & 0xFF), (byte)(logo.Height >> 8),
        });

        Write(logo.Data);
        Write(Lf);
        Write(new byte[] { 0x1B, 0x61, 0 });

        _text.AppendLine(CenterPad("[logo]"));

        return this;
    }

    /// <summary>The finished receipt: the bytes to print and the page to show.</summary>
    public PrintDocument Build()
    {
        return new PrintDocument(_bytes.ToArray(), _text.ToString());
    }

    /// <summary>
    /// Turns a completed receipt into a rehearsal: the banner printed right after the
    /// leading printer reset and again before the last cut, so the paper cannot be
    /// mistaken for a receipt.
    /// </summary>
    /// <remarks>
    /// Nothing else in the receipt is changed - the same bytes that prove the real
    /// printer works, with the banner added.
    /// </remarks>
    public static PrintDocument MarkTraining(PrintDocument document)
    {
        // Centred, emphasised, and back to left-aligned plain, so the banner cannot
        // bleed into whatever prints after it.
        var banner = new List<byte> { 0x1B, 0x61, 1, 0x1B, 0x45, 1 };

        banner.AddRange(ToPrinterBytes(TrainingBanner));
        banner.Add(0x0A);
        banner.Add(0x1B);
        banner.Add(0x45);
        banner.Add(0);
        banner.Add(0x1B);
        banner.Add(0x61);
        banner.Add(0);

        var bannerBytes = banner.ToArray();

        var bytes = document.EscPos;

        // The printer reset stays first, so the banner prints after it rather than
        // being followed by a reset.
        var afterReset = bytes.AsSpan().StartsWith(Init) ? Init.Length : 0;
        // Only the last cut counts, so a receipt with several cuts gets its closing banner before
        // the final one only.
        var lastCut = bytes.AsSpan().LastIndexOf(CutPaper);
        // With no cut (or one found only inside the reset prefix), the closing banner goes at the
        // very end. Example: 100 bytes with a cut at 90 give reset, banner, bytes 2-89, banner,
        // cut.
        var closingAt = lastCut >= afterReset ? lastCut : bytes.Length;

        var buffer = new List<byte>();
        foreach (var b in bytes.AsSpan(0, afterReset))
        {
            buffer.Add(b);
        }

        buffer.AddRange(bannerBytes);

        foreach (var b in bytes.AsSpan(afterReset, closingAt - afterReset))
        {
            buffer.Add(b);
        }

        buffer.AddRange(bannerBytes);

        foreach (var b in bytes.AsSpan(closingAt))
        {
            buffer.Add(b);
        }

        var escPos = buffer.ToArray();

        // The text copy gets the banner at the top and above the last cut marker, the
        // same places as in the bytes.
        var lines = document.Text;
        var cutText = lines.LastIndexOf("[cut]", StringComparison.Ordinal);
        // The banner goes before the start of the line holding "[cut]", so it lands above the
        // centred marker, not in the middle of its padding. No marker puts it at the end.
        var at = cutText < 0 ? lines.Length : lines.LastIndexOf('\n', Math.Max(0, cutText - 1)) + 1;
        // The top banner comes before the whole text, matching the bytes, where it follows the
        // invisible reset.
        var text = $"{TrainingBanner}\n{lines[..at]}{TrainingBanner}\n{lines[at..]}";

        return new PrintDocument(escPos, text);
    }

    private void SetStyle(TextStyle style)
    {
        // Every setting is written each time, so nothing carries over from the block
        // before.
        Write(new byte[] { 0x1B, 0x61, (byte)(style.HasFlag(TextStyle.Center) ? 1 : 0) });
        Write(new byte[] { 0x1B, 0x45, (byte)(style.HasFlag(TextStyle.Bold) ? 1 : 0) });

        // GS ! holds height in the low nibble and width in the high nibble; 1 and 0x10 each double
        // one of them.
        var size = (style.HasFlag(TextStyle.DoubleHeight) ? 1 : 0)
                   | (style.HasFlag(TextStyle.DoubleWidth) ? 0x10 : 0);

        Write(new byte[] { 0x1D, 0x21, (byte)size });
        Write(new byte[] { 0x1B, 0x4D, (byte)(style.HasFlag(TextStyle.Small) ? 1 : 0) });
    }

    private string CenterPad(string line, bool wide = false)
    {
        // Double-width text covers two columns per character.
        var used = line.Length * (wide ? 2 : 1);
        // Odd leftover space rounds down, so the extra column goes to the right. Text wider than
        // the line gets no padding.
        var pad = Math.Max(0, (Columns - used) / 2);

        return new string(' ', pad) + line;
    }

    private void WriteText(string line)
    {
        Write(ToPrinterBytes(line));
    }

    private void Write(params byte[] data) => _bytes.Write(data);

    /// <summary>
    /// Text the printer can read, which means plain ASCII. Accents are dropped, common
    /// typographic characters get an ASCII stand-in, and anything else becomes '?'.
    /// </summary>
    internal static byte[] ToPrinterBytes(string text)
    {
        var builder = new StringBuilder(text.Length);

        // Decompose and drop the combining marks, so an accented letter prints as its
        // base letter.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var ch = decomposed[i];
            // After FormD an accented letter is a base letter plus combining marks; dropping the
            // marks leaves the base. Example: "é" prints as "e".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(Plain(ch));
            }
        }

        // Plain has already mapped every character to printable ASCII or '?', so the ASCII
        // encoding has no unmapped characters to substitute.
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private static char Plain(char ch) => ch switch
    {
        >= ' ' and <= '~' => ch,
        '‘' or '’' => '\'',
        '“' or '”' => '"',
        '–' or '—' or '•' or '·' => '-',
        '×' => 'x',
        '\u00A0' => ' ',
        _ => '?',
    };

    // Splits on the words rather than a character count, because a price line wrapped
    // mid-number prints two receipts worth of confusion.
    internal static IEnumerable<string> Wrap(string text, int width) =>
        text.Replace("\r\n", "\n").Split('\n').SelectMany(part => WrapLine(part, width));

    private static IEnumerable<string> WrapLine(string text, int width)
    {
        // Keeps an empty template line as a blank line on the paper.
        if (text.Length == 0)
        {
            yield return "";
            yield break;
        }

        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            var rest = word;
            // A word longer than the width is cut into width-sized pieces; any text already
            // gathered is flushed first, so the pieces start on new lines.
            while (rest.Length > width)
            {
                if (line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                yield return rest[..width];
                rest = rest[width..];
            }

            // The next word moves to a new line when it plus a joining space would pass the width.
            if (line.Length > 0 && line.Length + 1 + rest.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(rest);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    private static readonly byte[] Lf = { 0x0A };
    private static readonly byte[] Init = { 0x1B, 0x40 };
    private static readonly byte[] CutPaper = { 0x1D, 0x56, 0x42, 0x00 };

    /// <summary>
    /// ESC p pulse to the cash drawer connector.
    /// </summary>
    public static readonly byte[] DrawerPulse = { 0x1B, 0x70, 0, 0x19, 0xFA };

    private readonly MemoryStream _bytes = new();
    private readonly StringBuilder _text = new();
    private readonly bool _cut;
}
