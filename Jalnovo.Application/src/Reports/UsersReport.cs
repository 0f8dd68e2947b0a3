/*
 * Builds a per-user activity report for a reporting period. Users (optionally narrowed by role)
 * are loaded first, then sessions, ticket counts, item quantities, void requests and approvals are
 * each fetched in separate queries keyed by user id. These are joined in memory into one row per
 * user, and the rows are grouped by role into a single table.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>Users, roles and terminals.</summary>
public sealed class UsersReport : ReportBase
{
    /// <summary>
    /// Declares "role" as its only filter, which the user query reads through c.Filters.RoleId.
    /// </summary>
    public override ReportDefinition Definition { get; } = new(
        "users", "Users, roles and terminals", "reports.all", new[] { "role" });

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var ids = c.Period.PeriodIds;
        // The session window is inclusive at both ends, while tickets and logs are scoped by work
        // period ids instead.
        var (start, end) = (c.Period.Start, c.Period.End);
        // A null RoleId filter keeps every user, and a user without a role gets an empty role name
        // here.
        var users = await c.Db.Users.AsNoTracking().Where(u =>
            c.Filters.RoleId == null || u.RoleId == c.Filters.RoleId).Select(u => new
            {
                u.Id, u.Name, u.Active, Role = u.Role == null ? "" : u.Role.Name
            }).ToListAsync(ct);
        var sessions = await c.Db.UserSessions.AsNoTracking().Where(s =>
                s.StartedAt >= start && s.StartedAt <= end)
            .Select(s => new { s.UserId, s.TerminalId, s.StartedAt }).ToListAsync(ct);
        // Users who opened no tickets have no key, so the later lookup yields 0.
        var tickets = await c.Db.Tickets.AsNoTracking().Where(k => ids.Contains(k.WorkPeriodId))
            .GroupBy(k => k.OpenedByUserId).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Order lines are joined to tickets only to reach the work period, and voided lines are
        // left out before quantities are summed per user who added them.
        var items = await c.Db.OrderLines.AsNoTracking()
            .Join(c.Db.Tickets.AsNoTracking(), l => l.TicketId, k => k.Id, (l, k) => new { l, k })
            .Where(x => ids.Contains(x.k.WorkPeriodId) && x.l.Status != OrderLineStatus.Voided)
            .GroupBy(x => x.l.AddedByUserId, x => x.l).Select(g => new { g.Key, Quantity = g.Sum(l => l.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity, ct);
        // Left as an unexecuted query so that each log query below can use it as a subquery.
        var inPeriod = c.Db.Tickets.AsNoTracking().Where(k => ids.Contains(k.WorkPeriodId)).Select(k => k.Id);
        var voids = await c.Db.VoidLogs.AsNoTracking().Where(v => inPeriod.Contains(v.TicketId))
            .Select(v => new { v.RequestedByUserId, v.ApprovedByUserId }).ToListAsync(ct);
        var gifts = await c.Db.GiftLogs.AsNoTracking().Where(g => inPeriod.Contains(g.TicketId))
            .Select(g => new { g.RequestedByUserId, g.ApprovedByUserId }).ToListAsync(ct);
        var discounts = await c.Db.DiscountLogs.AsNoTracking().Where(d => inPeriod.Contains(d.TicketId))
            .Select(d => new { d.RequestedByUserId, d.ApprovedByUserId }).ToListAsync(ct);
        // Price changes may have no ticket, and those are excluded.
        var changes = await c.Db.PriceChangeLogs.AsNoTracking()
            .Where(p => p.TicketId != null && inPeriod.Contains(p.TicketId.Value))
            .Select(p => new { RequestedByUserId = p.ChangedByUserId, p.ApprovedByUserId }).ToListAsync(ct);
        // An approval counts only when an approver is set and differs from the requester. For
        // example, a void requested by A and approved by B adds 1 to B, but one approved by A adds
        // nothing.
        var approvals = voids.Select(v => (Requested: v.RequestedByUserId, Approved: (Guid?)v.ApprovedByUserId))
            .Concat(gifts.Select(g => (Requested: g.RequestedByUserId, Approved: (Guid?)g.ApprovedByUserId)))
            .Concat(discounts.Select(d => (Requested: d.RequestedByUserId, Approved: (Guid?)d.ApprovedByUserId)))
            .Concat(changes.Select(p => (Requested: p.RequestedByUserId, Approved: p.ApprovedByUserId)))
            .Where(a => a.Approved != null && a.Approved != a.Requested)
            .GroupBy(a => a.Approved!.Value).ToDictionary(g => g.Key, g => g.Count());
        // A user is kept if active, if they had a session in the window, or if they opened a
        // ticket, so inactive users with activity still appear.
        var rows = users.Select(u =>
        {
            var mine = sessions.Where(s => s.UserId == u.Id).ToList();
            return new
            {
                u.Name, u.Role, Terminals = string.Join(", ",
                    mine.Select(s => c.TerminalName(s.TerminalId)).Distinct().Order()),
                First = mine.Count > 0 ? (DateTimeOffset?)mine.Min(s => s.StartedAt) : null,
                Last = mine.Count > 0 ? (DateTimeOffset?)mine.Max(s => s.StartedAt) : null,
                Tickets = tickets.GetValueOrDefault(u.Id), Items = items.GetValueOrDefault(u.Id),
                Voids = voids.Count(v => v.RequestedByUserId == u.Id), Approvals = approvals.GetValueOrDefault(u.Id),
                u.Active
            };
        }).Where(r => r.Active || r.First != null || r.Tickets > 0).OrderBy(r => r.Role).ThenBy(r => r.Name).ToList();
        // Rows are grouped by role, with an empty role shown as "No role". Row values follow the
        // column order, and inactive users are muted.
        var table = new ReportTable(null, new[]
        {
            new ReportColumn("name", "User"), new ReportColumn("role", "Role"),
            new ReportColumn("terminals", "Terminals"), new ReportColumn("first", "First login", ColumnType.DateTime),
            new ReportColumn("last", "Last login", ColumnType.DateTime), new ReportColumn("tickets", "Tickets opened", ColumnType.Integer),
            new ReportColumn("items", "Items added", ColumnType.Quantity), new ReportColumn("voids", "Voids asked for", ColumnType.Integer),
            new ReportColumn("approvals", "Approvals given", ColumnType.Integer)
        }, Groups: rows.GroupBy(r => r.Role).Select(g => new ReportGroup(g.Key.Length == 0 ? "No role" : g.Key,
            g.Select(r => new ReportRow(new object[] { r.Name, r.Role, r.Terminals, r.First, r.Last, r.Tickets, r.Items, r.Voids, r.Approvals }, Muted: !r.Active)).ToList())).ToList());
        return await Result(c, new[] { table }, ct);
    }
}
