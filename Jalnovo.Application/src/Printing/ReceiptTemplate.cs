using System.Text.RegularExpressions;

namespace Jalnovo.Application.Printing;

/// <summary>
/// Turns a tenant's receipt template into ESC/POS and a text preview.
/// A template is plain lines, <c>||</c> columns, a few leading tags, directives such
/// as <c>@logo</c>, <c>@cut</c> and <c>@feed</c>, and placeholders.
/// </summary>
public static partial class ReceiptTemplate
{
    /// <summary>
    /// Renders a template against a set of values and paper width.
    /// </summary>
    /// <param name="template">The tenant's template text.</param>
    /// <param name="data">Placeholder values, e.g. <c>total_paid</c> to <c>"1.000 TZS"</c>.</param>
    /// <param name="columns">Line width from <see cref="ReceiptBuilder.ColumnsFor"/>.</param>
    /// <param name="logo">Optional tenant logo, printed where the template says <c>@logo</c>.</param>
    public static PrintDocument Render(
        string template,
        IReadOnlyDictionary<string, string> data,
        int columns,
        MonoBitmap? logo = null)
    {
        var receipt = new ReceiptBuilder(columns);

        foreach (var raw in template.Replace("\r\n", "\n").Split('\n'))
        {
            // Trailing spaces are trimmed so that "@cut " and "--- " still match as directives.
            var line = raw.TrimEnd();

            switch (line)
            {
                case "@logo":
                    receipt.Logo(logo);
                    continue;
                case "@cut":
                    receipt.Cut();
                    continue;
                case "---":
                    receipt.Separator();
                    continue;
                case "===":
                    receipt.Separator('=');
                    continue;
            }

            // Any line that starts with "@feed" is a directive. A missing or unreadable count
            // gives one line, and the builder clamps the number to 1 to 10.
            if (line.StartsWith("@feed"))
            {
                receipt.Feed(int.TryParse(line[5..].Trim(), out var lines) ? lines : 1);
                continue;
            }

            (line, var style) = Styled(line);

            // Only the first "||" splits; any later "||" stays in the right-hand text.
            var split = line.IndexOf("||", StringComparison.Ordinal);

            if (split >= 0)
            {
                receipt.Columns2(
                    Fill(line[..split].Trim(), data),
                    Fill(line[(split + 2)..].Trim(), data),
                    style);
            }
            else
            {
                receipt.Text(Fill(line, data), style);
            }
        }

        return receipt.Build();
    }

    /// <summary>
    /// Pulls leading <c>[center]</c>, <c>[bold]</c>, <c>[big]</c>, <c>[wide]</c>
    /// tags off a line.
    /// </summary>
    public static (string Text, TextStyle Style) Styled(string line)
    {
        var style = TextStyle.None;

        // The match is run again on each shortened line, so tags stack, e.g. "[center][bold]Total"
        // gives Center | Bold. Text between or before tags stops the loop.
        for (var m = TagPattern().Match(line); m.Success && m.Index == 0; m = TagPattern().Match(line))
        {
            style |= m.Groups[1].Value switch
            {
                "center" => TextStyle.Center,
                "bold" => TextStyle.Bold,
                "big" => TextStyle.DoubleHeight,
                "wide" => TextStyle.DoubleWidth,
                _ => TextStyle.None,
            };

            line = line[m.Length..];
        }

        return (line, style);
    }

    private static string Fill(string text, IReadOnlyDictionary<string, string> data) =>
        PlaceholderPattern().Replace(
            text,
            m => data.TryGetValue(m.Groups[1].Value, out var value) ? value : "");

    // "[center]"-style tags at line start. A tag in the middle of a sentence is
    // ordinary text, so only a leading one counts.
    [GeneratedRegex(@"^\[(center|bold|big|wide)\]")]
    private static partial Regex TagPattern();

    // "{{name}}" placeholders. Anything else is left alone; an unknown name is
    // replaced with nothing.
    [GeneratedRegex(@"\{\{\s*([A-Za-z0-9_.]+)\s*\}\}")]
    private static partial Regex PlaceholderPattern();
}
