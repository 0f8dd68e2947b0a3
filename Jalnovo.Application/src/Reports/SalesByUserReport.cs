using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Everything one user sold, by the line: the ticket, the time, what went out, how much, and
/// how much of it was gifts — so a cashier who gives away a lot shows up for what they are.
/// `creditTo` is the setting (who rang it vs who opened the tab).
/// </summary>
public sealed class SalesByUserReport : ReportBase
{
    /// <summary>The listing's columns.</summary>
    public static readonly IReadOnlyList<ReportColumn> Columns =
    [
        new ReportColumn("ticket", "Ticket", ColumnType.Ticket),
        new ReportColumn("time", "Time", ColumnType.Time),
        new ReportColumn("item", "Item", ColumnType.Text),
        new ReportColumn("qty", "Qty", ColumnType.Quantity),
        new ReportColumn("amount", "Amount", ColumnType.Money),
    ];

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        IQueryable<SaleLine> q = SalesQuery.Lines(c.Db, c.Period.PeriodIds, c.IncludeOpen);
        if (f.TerminalId is { } terminal) q = q.Where(l => l.AddedTerminalId == terminal);
        if (f.UserId is { } user)
            q = f.CreditTo == CreditTo.OpenedBy ? q.Where(l => l.OpenedByUserId == user) : q.Where(l => l.AddedByUserId == user);

        // The filters run in the database, so only the selected lines are loaded; voids are
        // filtered in memory below on the same terms.
        var lines = await q.ToListAsync(ct);

        // Voids are credited on the same attribution as the sales.
        var voids = (await VoidQueries.ForPeriod(c, ct))
            .Where(v => !f.TerminalId.HasValue || v.Terminal == f.TerminalId)
            .Select(v => (User: f.CreditTo == CreditTo.OpenedBy ? v.OpenedBy : v.AddedBy, v.Amount))
            .Where(v => !f.UserId.HasValue || v.User == f.UserId)
            .ToList();

        // Groups are ordered by sales total, highest first, with ties broken by user name; a user
        // with only voids and no lines gets no group.
        var groups = lines
            .GroupBy(l => l.CreditedTo(f.CreditTo))
            .Select(g => (User: g.Key, Lines: g.ToList(), g.Sum(l => l.Amount)))
            .OrderByDescending(g => g.Item3).ThenBy(g => c.UserName(g.User))
            .Select(g =>
            {
                var gift = g.Lines.Where(l => l.IsGift).ToList();
                // Voids were already narrowed by terminal and user, so each group takes only the
                // voids credited to its own user.
                var mine = voids.Where(v => v.User == g.User).ToList();

                // Tickets are counted by id, so a ticket with several lines counts once.
                var tickets = g.Lines.Select(l => l.TicketId).Distinct().Count();
                var discount = g.Lines.Sum(l => l.Discount);

                var tags = $"Tickets {tickets} · Gifts {gift.Count} " +
                           $"(KSh {ReportFormat.Money(gift.Sum(l => l.GiftValue))}) · Voids {mine.Count} " +
                           $"(KSh {ReportFormat.Money(mine.Sum(v => v.Amount))}) · " +
                           $"Discounts KSh {ReportFormat.Money(discount)}";
                // Rows run in time order, then ticket number, name, non-gifts before gifts, then
                // quantity, so lines added at the same moment keep a stable order.
                var rows = g.Lines
                    .OrderBy(l => l.AddedAt).ThenBy(l => l.TicketNumber).ThenBy(l => l.Name)
                    .ThenBy(l => l.IsGift).ThenBy(l => l.Quantity)
                    .Select(l => new ReportRow(
                        [l.TicketNumber, l.AddedAt, Item(l), l.Quantity, l.Amount],
                        l.TicketId, l.IsGift))
                    .ToList();
                return new ReportGroup(c.UserName(g.User), rows, null, [tags], c.RoleOf(g.User), g.Item3);
            })
            .ToList();

        // The grand total covers every loaded line across all groups and matches the sum of the
        // group totals.
        var total = lines.Sum(l => l.Amount);
        var table = new ReportTable(null, Columns, groups,
            ReportRow.Of(new object[] { "Total", null, null, lines.Sum(l => l.Quantity), total }));
        // Rounding is reported apart from the table because it is not part of any line's amount.
        var rounding = await RoundingNote(c, ct);
        return await Result(c, [table], ct, await OpenNote(c, ct), rounding);
    }

    public override ReportDefinition Definition { get; } = new(
        Key:        "sales-by-user",
        Title:      "Sales by user",
        Permission: "reports.all",
        Filters:    ["user", "terminal", "creditTo", "includeOpen"],
        Receipt:    true);

    /// <summary>The line's description joined as one cell — item (options), marked when it's a gift.</summary>
    public static string Item(SaleLine l) =>
        l.Name + (string.IsNullOrEmpty(l.Options) ? "" : " (" + l.Options + ")") +
        (l.IsGift ? " · gift, KSh " + ReportFormat.Money(l.GiftValue) : "");

    /// <summary>
    /// Receipt rounding for the period, which is not part of the item amounts; null when there is none.
    /// </summary>
    public static async Task<string?> RoundingNote(ReportContext c, CancellationToken ct)
    {
        var nudge = await SalesQuery.Rounding(c.Db, c.Period.PeriodIds, ct);
        // A zero rounding total gives no note at all rather than a line reading zero.
        return nudge == 0 ? null : "Rounding on receipts: KSh " + ReportFormat.Money(nudge) + " (not in the item amounts)";
    }
}
