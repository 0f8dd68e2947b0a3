/*
 * Finds the open tickets, open cashier shifts and pending approval requests that stand in the way
 * of closing the day. OpenTickets and OpenShifts each read the database without tracking and turn
 * rows into display records, using "?" where a name can't be found. Blockers adds pending requests
 * to build a full report. EnsureNoOpenTickets runs the same two queries and throws when either
 * list has entries; pending requests never make it throw.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

/// <summary>Lists what keeps the day from closing: open tickets, open cashier shifts and pending requests.
/// The day can only close when no tickets or shifts are left open.</summary>
public static class DayClosing
{
    public const string OpenTicketsCode = "open_tickets";
    public static async Task<IReadOnlyList<OpenTicketDto>> OpenTickets(IJalnovoDb db, CancellationToken ct)
    {
        // Table and Lines are loaded in the same query as the tickets, because the mapping below
        // reads the ticket's place and total.
        var tickets = await db.Tickets.AsNoTracking().Include(k => k.Table).Include(k => k.Lines).Where(k => k.Status == TicketStatus.Open).ToListAsync(ct);
        var ids = tickets.Select(k => k.Id).ToList();
        var userIds = tickets.Select(k => k.OpenedByUserId).Distinct().ToList();
        // Names are fetched once for each distinct opener, so a waiter with many tickets costs one
        // lookup.
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        // Sums Pending payments per ticket, so pending payments of 20 and 15 on one ticket give
        // 35; a ticket with none is missing from the map and gets 0 from GetValueOrDefault.
        var paid = (await db.Payments.AsNoTracking().Where(p => ids.Contains(p.TicketId) && p.Status == PaymentStatus.Pending).Select(p => new { p.TicketId, p.Amount }).ToListAsync(ct))
            .GroupBy(p => p.TicketId).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        return tickets.OrderBy(k => k.Number)
            .Select(k => new OpenTicketDto(k.Id, k.Number, TicketPrints.Where(k), users.GetValueOrDefault(k.OpenedByUserId, "?"), k.Total, paid.GetValueOrDefault(k.Id)))
            .ToList();
    }
    /// <summary>
    /// Cashier and terminal names come from subqueries inside the projection; a missing row yields
    /// null, which becomes "?", and shifts are sorted oldest first after loading.
    /// </summary>
    public static async Task<IReadOnlyList<OpenShiftDto>> OpenShifts(IJalnovoDb db, CancellationToken ct)
        => (await db.CashierShifts.AsNoTracking().Where(s => s.Status == ShiftStatus.Open)
            .Select(s => new
            {
                s.Id,
                Cashier = db.Users.Where(u => u.Id == s.CashierUserId).Select(u => u.Name).FirstOrDefault(),
                Terminal = db.Terminals.Where(t => t.Id == s.TerminalId).Select(t => t.Name).FirstOrDefault(),
                s.OpenedAt
            }).ToListAsync(ct))
            .OrderBy(s => s.OpenedAt)
            .Select(s => new OpenShiftDto(s.Id, s.Cashier ?? "?", s.Terminal ?? "?", s.OpenedAt))
            .ToList();

    public static async Task<DayBlockersDto> Blockers(IJalnovoDb db, CancellationToken ct)
    {
        // The requester's name is looked up per request and falls back to "?" when no user
        // matches.
        var pending = await db.ApprovalRequests.AsNoTracking().Where(r => r.Status == ApprovalStatus.Pending)
            .Select(r => new PendingRequestSummary(r.Id, r.Summary,
                db.Users.Where(u => u.Id == r.RequestedByUserId).Select(u => u.Name).FirstOrDefault() ?? "?"))
            .ToListAsync(ct);
        var tickets = await OpenTickets(db, ct);
        var shifts = await OpenShifts(db, ct);
        return new DayBlockersDto(tickets, shifts, pending);
    }

    public static async Task EnsureNoOpenTickets(IJalnovoDb db, CancellationToken ct)
    {
        var tickets = await OpenTickets(db, ct);
        var shifts = await OpenShifts(db, ct);
        // Returns quietly only when no tickets and no shifts are open.
        if (tickets.Count == 0 && shifts.Count == 0) return;
        var parts = new List<string>();
        // Only the first 10 tickets by number are spelled out; with 12 open, ten entries are
        // followed by "; …". Every open shift is listed.
        if (tickets.Count > 0)
            parts.Add($"{tickets.Count} ticket{(tickets.Count == 1 ? " is" : "s are")} open: " +
                      string.Join("; ", tickets.Take(10).Select(k => $"#{k.Number} {k.Where} · {k.Waiter} · {k.Total:#,##0.##}{(k.Paid > 0 ? " (part paid)" : "")}")) +
                      (tickets.Count > 10 ? "; …" : ""));
        if (shifts.Count > 0) parts.Add($"{shifts.Count} cashier shift{(shifts.Count == 1 ? " is" : "s are")} open: " +
                                        string.Join("; ", shifts.Select(s => $"{s.Cashier} on {s.Terminal}")));
        // The advice depends on which lists have entries.
        var action = tickets.Count > 0 && shifts.Count > 0 ? "Settle the tickets and close the shifts first."
            : tickets.Count > 0 ? "Settle them first, or close empty ones." : "Close the shifts first.";
        // The exception carries both lists as well as the message.
        throw new OpenTicketsException("The day can't close while " + string.Join(", and ", parts) + ". " + action, tickets, shifts);
    }
}
