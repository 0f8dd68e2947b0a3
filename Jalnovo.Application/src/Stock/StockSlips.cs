using System.Globalization;
using Jalnovo.Application.Printing;

namespace Jalnovo.Application.Stock;

/// <summary>
/// Paper slips for stock: the transfer slip and a count sheet. Same ReceiptBuilder and
/// SlipStyle as the POS side, so nothing new to trust.
/// </summary>
public static class StockSlips
{
    private static string Time(DateTimeOffset at) => at.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);

    public static PrintDocument Transfer(string from, string to, DateTimeOffset at, string by, IReadOnlyList<(string Qty, string Item)> lines, bool pending, SlipStyle style)
    {
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text("TRANSFER", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text($"{from} -> {to}", TextStyle.Bold | TextStyle.Center)
            .Text(Time(at), TextStyle.Center)
            .Separator('-');
        // Each line has quantity in the left column and item name in the right.
        foreach (var (qty, item) in lines) b.Columns2(qty, item);
        b.Separator('-').Text($"By: {by}");
        // A slip printed before approval says so, so it is not taken as a completed transfer.
        if (pending) b.Text("Waiting for approval", TextStyle.Bold);
        // The signature rule is capped at 30 characters so it stays short on wide paper and never
        // wraps on narrow paper.
        b.Feed(2).Text(new string('_', Math.Min(style.Columns, 30))).Text("Received by");
        return b.Cut().Build();
    }

    public static PrintDocument CountSheet(string location, DateTimeOffset asAt, IReadOnlyList<(string Item, IReadOnlyList<string> Units)> items, SlipStyle style)
    {
        var b = new ReceiptBuilder(style.Columns, style.Cut)
            .Text("STOCK COUNT", TextStyle.Bold | TextStyle.DoubleHeight | TextStyle.Center)
            .Text(location, TextStyle.Bold | TextStyle.Center)
            .Text($"As at {Time(asAt)}", TextStyle.Center)
            .Separator('-');
        foreach (var (item, units) in items)
        {
            b.Text(item, TextStyle.Bold);
            // All units of an item go on one line, each followed by a blank to write its count
            // in; long lines are wrapped by ReceiptBuilder.
            b.Text("  " + string.Join("  ", units.Select(u => $"{u} ____")));
        }
        b.Separator('-').Text("Counted by ____________");
        return b.Cut().Build();
    }
}
