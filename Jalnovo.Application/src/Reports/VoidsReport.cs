using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Voids, gifts, discounts, price changes, reprints, moves and merges — the events someone had
/// to approve with a manager's PIN. The business watches these for a reason: a lot of them per
/// person means something is off, and the person who approved them is as much the story as the
/// person who asked. One list, one period, all of it — answering "what did this bill lose" does
/// not care which of the several tables the row happens to sit in.
/// </summary>
public sealed class VoidsReport : ReportBase
{
    /// <summary>
    /// Everything that needed sign-off, whatever it started as — one list so "what did one person
    /// ask for this week" does not mean several queries.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds =
        new[] { "Void", "Gift", "Discount", "Price change", "Reprint", "Move", "Merge" };

    public override ReportDefinition Definition { get; } = new(
        Key: "voids",
        Title: "Voids, gifts and approvals",
        Permission: "reports.all",
        Filters: new[] { "kind", "requester", "approver" },
        Kinds: Kinds);

    /// <summary>
    /// One shape for everything that needed a manager's say-so, whatever table it started in.
    /// The poured flag is only set for voids: a discount never touches the kitchen at all.
    /// </summary>
    private sealed record Event(
        DateTimeOffset At,
        string Kind,
        Guid TicketId,
        string Item,
        decimal? Quantity,
        decimal? Amount,
        string? Reason,
        Guid AskedBy,
        Guid? ApprovedBy,
        Guid? Terminal,
        bool? Poured);

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;

        // The tickets closed in the period, with the numbers the rows show. A ticket closed without
        // settling (closed as voided, or merged away) is placed by its last activity.
        var inPeriod = c.Db.Tickets
            .Where(t => t.Status != TicketStatus.Open
                && (t.SettledAt ?? t.LastActivityAt) >= c.Period.Start && (t.SettledAt ?? t.LastActivityAt) < c.Period.End)
            .Select(t => t.Id);
        // Two steps: the period's closed tickets become a number lookup, and their ids bound every
        // log query below; an event on a ticket still open, or closed outside the period, never
        // appears.
        var tickets = await c.Db.Tickets.AsNoTracking()
            .Where(t => inPeriod.Contains(t.Id))
            .ToDictionaryAsync(k => k.Id, k => k.Number, ct);
        // Copied to a list so the log queries can send the ids as a plain collection; an empty
        // period gives an empty list and every log query returns nothing.
        IReadOnlyList<Guid> ids = tickets.Keys.ToList();

        // Each log is read in full, then mapped in memory, because Join and the Event record
        // cannot be translated into SQL.
        var voids = (await c.Db.VoidLogs.AsNoTracking()
                .Where(v => ids.Contains(v.TicketId))
                .ToListAsync(ct))
            .Select(v => new Event(v.At, "Void", v.TicketId, v.ItemName, v.Quantity, v.Amount,
                Join(v.Reason, v.Note), v.RequestedByUserId, v.ApprovedByUserId, v.TerminalId, v.WasPoured))
            .ToList();

        var gifts = (await c.Db.GiftLogs.AsNoTracking()
                .Where(g => ids.Contains(g.TicketId))
                .ToListAsync(ct))
            .Select(g => new Event(g.At, "Gift", g.TicketId, g.ItemName, g.Quantity, g.Amount,
                Join(g.Reason, g.Note), g.RequestedByUserId, g.ApprovedByUserId, g.TerminalId, null))
            .ToList();

        // Discounts take the whole bill rather than one line — the event looks the same as a void
        // to everything downstream, which is the point of one shared list.
        var discounts = (await c.Db.DiscountLogs.AsNoTracking()
                .Where(d => ids.Contains(d.TicketId))
                .ToListAsync(ct))
            .Select(d => new Event(d.At, "Discount", d.TicketId,
                d.Kind == null ? "Discount removed"
                    : d.Kind == DiscountKind.Percent ? $"Discount {d.Value:0.##}%" : "Discount",
                null, d.Amount, Join(d.Reason, d.Note), d.RequestedByUserId, d.ApprovedByUserId,
                d.TerminalId, null))
            .ToList();

        // A price change carries its own numbers: the amount is what the line gained or lost.
        var changed = (await c.Db.PriceChangeLogs.AsNoTracking()
                .Where(a => a.Kind == PriceChangeKind.Ticket && a.TicketId != null
                    && inPeriod.Contains(a.TicketId.Value))
                .Join(c.Db.OrderLines.AsNoTracking(), a => a.OrderLineId, l => (Guid?)l.Id, (a, l) => new
                {
                    a.At,
                    a.TicketId,
                    l.Name,
                    l.Quantity,
                    a.OldPrice,
                    a.NewPrice,
                    a.Reason,
                    a.ChangedByUserId,
                    a.ApprovedByUserId,
                    a.TerminalId,
                })
                .ToListAsync(ct))
            .Select(p => new Event(p.At, "Price change", p.TicketId!.Value,
                $"{p.Name}: {ReportFormat.Money(p.OldPrice ?? 0m)} to {ReportFormat.Money(p.NewPrice ?? 0m)}",
                p.Quantity, ((p.NewPrice ?? 0m) - (p.OldPrice ?? 0m)) * p.Quantity, p.Reason,
                p.ChangedByUserId, p.ApprovedByUserId, p.TerminalId, null))
            .ToList();

        // Reprints, moves and merges are kept only in the audit trail, against the ticket's id; they
        // carry no amount.
        var idTexts = ids.Select(i => i.ToString()).ToList();
        var audited = (await c.Db.AuditEntries.AsNoTracking()
                .Where(a => (a.Action == "ticket.bill_reprinted" || a.Action == "ticket.receipt_reprinted"
                    || a.Action == "ticket.moved" || a.Action == "ticket.merged") && idTexts.Contains(a.EntityId!))
                .ToListAsync(ct))
            .Select(a => new Event(a.At,
                a.Action switch { "ticket.moved" => "Move", "ticket.merged" => "Merge", _ => "Reprint" },
                Guid.Parse(a.EntityId!),
                a.Action switch
                {
                    "ticket.moved" => $"{Read(a.OldValueJson, "table")} to {Read(a.NewValueJson, "table")}",
                    "ticket.merged" => "Merged in " + Read(a.NewValueJson, "absorbed"),
                    "ticket.bill_reprinted" => "Bill " + Read(a.NewValueJson, "billNumber"),
                    _ => "Receipt " + Read(a.NewValueJson, "receipt"),
                },
                null, null, null, a.UserId ?? Guid.Empty, a.ApprovedByUserId, a.TerminalId, null))
            .ToList();

        // Sorted by time before filtering, so every filter keeps the chronological order the table
        // shows.
        var events = voids.Concat(gifts).Concat(discounts).Concat(changed).Concat(audited)
            .OrderBy(e => e.At)
            .ToList();
        // Kind must match one of Kinds exactly, spelling and case included; an empty kind means
        // all kinds.
        if (!string.IsNullOrEmpty(f.Kind))
            events = events.Where(e => e.Kind == f.Kind).ToList();

        // A named requester — "what has this person asked for this week" is the one this is built for.
        if (f.RequesterId.HasValue)
            events = events.Where(e => e.AskedBy == f.RequesterId).ToList();
        // Filters combine: a requester and an approver together keep only the events both of them
        // share.
        if (f.ApproverId.HasValue)
            events = events.Where(e => e.ApprovedBy == f.ApproverId).ToList();

        // The ticket number comes from the period lookup; each row also carries the ticket id so a
        // row can drill into its ticket.
        var rows = events.Select(e => new ReportRow(new object?[]
        {
            e.At, e.Kind, tickets.GetValueOrDefault(e.TicketId), e.Item, e.Quantity, e.Amount,
            e.Reason, c.UserName(e.AskedBy), c.UserName(e.ApprovedBy),
            c.TerminalName(e.Terminal), e.Poured is null ? null : e.Poured.Value ? "Poured" : "Not poured",
        }, e.TicketId)).ToList();

        var table = new ReportTable("Events",
            [
                new("when", "When", ColumnType.DateTime), new("kind", "Kind"), new("ticket", "Ticket", ColumnType.Ticket),
                new("item", "Item"), new("quantity", "Quantity", ColumnType.Quantity), new("amount", "Amount", ColumnType.Money),
                new("reason", "Reason"), new("askedBy", "Asked by"), new("approvedBy", "Approved by"),
                new("terminal", "Terminal"), new("barStock", "Bar stock"),
            ],
            [new ReportGroup(null, rows)],
            ReportRow.Of("Total", null, null, null, null, events.Sum(e => e.Amount ?? 0m), null, null, null, null, null));

        // Kinds follow the order of the Kinds list, not counts; a kind missing from that list gets
        // index -1 and sorts first.
        var byKind = new ReportTable("By kind",
            [new("kind", "Kind"), new("count", "Count", ColumnType.Integer), new("amount", "Amount", ColumnType.Money)],
            [new ReportGroup(null, events.GroupBy(e => e.Kind).OrderBy(g => Array.IndexOf(Kinds.ToArray(), g.Key))
                .Select(g => ReportRow.Of(g.Key, g.Count(), g.Sum(e => e.Amount ?? 0m))).ToList())]);

        // Only actual approvals count here — the PIN holder, never the person logged in when the
        // event was saved.
        var byUser = new ReportTable("By approver",
            [new("who", "Who"), new("approvals", "Approvals", ColumnType.Integer), new("amount", "Amount behind them", ColumnType.Money)],
            [new ReportGroup(null, events.Where(e => e.ApprovedBy.HasValue).GroupBy(e => e.ApprovedBy!.Value)
                .OrderByDescending(g => g.Count()).ThenBy(g => c.UserName(g.Key))
                .Select(g => ReportRow.Of(c.UserName(g.Key), g.Count(), g.Sum(e => e.Amount ?? 0m))).ToList())]);

        // Approval requests, whatever became of them, with who decided and what was said.
        var requests = (await c.Db.ApprovalRequests.AsNoTracking()
                .Where(r => r.RequestedAt >= c.Period.Start && r.RequestedAt < c.Period.End)
                .OrderByDescending(r => r.RequestedAt)
                .ToListAsync(ct))
            .Where(r => string.IsNullOrEmpty(f.Kind) || KindName(r.Kind) == f.Kind)
            .Where(r => !f.RequesterId.HasValue || r.RequestedByUserId == f.RequesterId)
            .Where(r => !f.ApproverId.HasValue || r.DecidedByUserId == f.ApproverId)
            .Select(r => new ReportRow(new object?[]
            {
                r.RequestedAt, KindName(r.Kind), tickets.GetValueOrDefault(r.TicketId), r.Summary,
                r.Amount, c.UserName(r.RequestedByUserId), r.Status.ToString(),
                c.UserName(r.DecidedByUserId), Join(r.Reason, r.DecisionNote),
            }, r.TicketId))
            .ToList();
        // Requests are filtered in memory with the same three filters, so kind, requester and
        // approver mean the same thing in both tables.
        var requestsTable = new ReportTable("Approval requests",
            [
                new("when", "When", ColumnType.DateTime), new("kind", "Kind"), new("ticket", "Ticket", ColumnType.Ticket),
                new("what", "What"), new("amount", "Amount", ColumnType.Money), new("askedBy", "Asked by"),
                new("status", "Status"), new("decidedBy", "Decided by"), new("said", "Said"),
            ],
            [new ReportGroup(null, requests)],
            ReportRow.Of("Total", null, null, null, requests.Sum(r => r.Cells[4] as decimal? ?? 0m), null, null, null, null));

        // The count adds events and requests, so one request that later became an event counts
        // twice; the amount total covers events only, with a missing amount taken as zero.
        return await Result(c, [table, byKind, byUser, requestsTable], ct,
            $"{events.Count + requests.Count} events and requests · KSh {ReportFormat.Money(events.Sum(e => e.Amount ?? 0m))}");
    }

    /// <summary>
    /// Only PriceChange needs a spelled-out name so it matches "Price change" in Kinds; every other
    /// kind uses its enum name as is.
    /// </summary>
    private static string KindName(ApprovalKind kind) => kind == ApprovalKind.PriceChange ? "Price change" : kind.ToString();

    /// <summary>
    /// Blank parts are dropped, so "late" and an empty note give "late", and two blanks give null
    /// rather than an empty string.
    /// </summary>
    private static string? Join(string? a, string? b) =>
        string.Join(" · ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } joined
            ? joined
            : null;

    /// <summary>
    /// Returns null for no text, a missing property or malformed JSON, never throws; an array
    /// becomes "#" before each item, so [3,7] reads "#3, #7".
    /// </summary>
    private static string? Read(string? json, string property)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty(property, out var value))
                return null;
            return value.ValueKind == JsonValueKind.Array
                ? string.Join(", ", value.EnumerateArray().Select(v => "#" + v.ToString()))
                : value.ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
