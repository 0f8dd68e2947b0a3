using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Builds the read-model for a ticket: its lines, pending approvals, failed
/// print jobs, payments, rounding, balance due and VAT breakdown.
/// </summary>
public static class TicketDetails
{
    /// <summary>
    /// The ticket as its holder sees it — the calling terminal and user as the
    /// lock holder, and the user as the viewer of pending requests.
    /// </summary>
    public static Task<TicketDetailDto> Mine(
        IJalnovoDb db,
        Ticket ticket,
        SessionUser user,
        CancellationToken ct) =>
        Build(
            db,
            ticket,
            new LockHolder(user.TerminalId!.Value, user.TerminalName ?? "", user.UserId, user.Name),
            ct,
            user.UserId);

    /// <summary>
    /// The holder is null when no lock is shown, and the DTO then carries no lock. Without a
    /// viewer, no pending request counts as the viewer's own.
    /// </summary>
    public static async Task<TicketDetailDto> Build(
        IJalnovoDb db,
        Ticket ticket,
        LockHolder? holder,
        CancellationToken ct,
        Guid? viewer = null)
    {
        // Lines that made the bill — a cancelled line never did.
        var lines = ticket.Lines.Where(l => l.Status != OrderLineStatus.Cancelled).ToList();
        // The opener is included even if they added no line, so the header can name them from the
        // same lookup.
        var userIds = lines.Select(l => l.AddedByUserId).Append(ticket.OpenedByUserId).Distinct().ToList();
        var terminalIds = lines.Select(l => l.AddedTerminalId).Distinct().ToList();

        // Users or terminals that no longer resolve are simply absent from these maps, and their
        // names show as "?".
        var users = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var terminals = await db.Terminals.AsNoTracking()
            .Where(t => terminalIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // The loaded navigation is used when present; otherwise one query by TableId is made. With
        // no table the name stays null.
        var tableName = ticket.Table?.Name
            ?? (ticket.TableId is { } tid
                ? await db.Tables.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Name).FirstOrDefaultAsync(ct)
                : null);

        // A failed job is the one a reprint has to address.
        var failedJobs = await db.PrintJobs.AsNoTracking()
            .Where(j => j.TicketId == ticket.Id && j.Status == PrintJobStatus.Failed)
            .OrderBy(j => j.CreatedAt)
            .Select(j => new FailedJobDto(j.Id, j.Kind.ToString(), j.Printer.Name, j.LastError))
            .ToListAsync(ct);

        // Who you are waiting on — asked here, not watched for, so the pane
        // can never show a card it failed to flip.
        var pending = await db.ApprovalRequests.AsNoTracking()
            .Where(r => r.TicketId == ticket.Id && r.Status == ApprovalStatus.Pending)
            .OrderBy(r => r.RequestedAt)
            .Select(r => new
            {
                r.Id,
                r.Kind,
                r.Summary,
                r.OrderLineId,
                r.RequestedByUserId,
                By = db.Users.Where(u => u.Id == r.RequestedByUserId).Select(u => u.Name).FirstOrDefault(),
            })
            .ToListAsync(ct);

        // Each request keeps its line id so it can sit on its line below; requests with no line go
        // to the ticket-level list. A request is marked as the viewer's own only when a viewer is
        // passed, since null never equals a user id.
        var pendingDtos = pending
            .Select(r => (r.OrderLineId, Dto: new PendingRequestDto(r.Id, r.Kind.ToString(), r.Summary, r.By ?? "?", r.RequestedByUserId == viewer)))
            .ToList();

        // The tab's payment stage — the payments taken, who brought and who took
        // each, and what is still to take. Mixed-tender (cash + M-Pesa + card)
        // sums naturally.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.TicketId == ticket.Id && p.Status != PaymentStatus.Removed)
            .Select(p => new PaymentDto(
                p.Id,
                p.Type.ToString(),
                p.Amount,
                p.Tendered,
                p.Change,
                p.MpesaCode,
                p.CardReference,
                p.BroughtByUserId,
                (db.Users.Where(u => u.Id == p.BroughtByUserId).Select(u => u.Name).FirstOrDefault()) ?? "?",
                (db.Users.Where(u => u.Id == p.TakenByUserId).Select(u => u.Name).FirstOrDefault()) ?? "?",
                p.Status.ToString(),
                p.TakenAt))
            .ToListAsync(ct);
        // Sorted in memory after the query, so payments list oldest first by when they were taken;
        // the order does not depend on the database.
        payments = payments.OrderBy(p => p.TakenAt).ToList();

        // What the tab actually totals. A settled bill is recorded already rounded,
        // and rounding again is not idempotent, so a TAKEN tab reports the figure it
        // was settled on. An open tab rounds on the spot, for display.
        var rounding = ticket.Status == TicketStatus.Settled
            ? ticket.RoundingAmount
            : CashRounding.Apply(ticket.Total, await MoneySettings.Rounding(db, ct)).Difference;

        // Lines are ordered by AddedAt with Id as the tie-break, so lines added at the same
        // instant keep a stable order between loads.
        var lineDtos = lines
            .OrderBy(l => l.AddedAt).ThenBy(l => l.Id)
            .Select(l => new OrderLineDto(
                l.Id,
                l.MenuItemId,
                l.Name,
                l.ShortName,
                l.Options,
                l.Note,
                l.Quantity,
                l.UnitPrice,
                l.Gross,
                l.Status.ToString(),
                l.PrintRound,
                l.AddedByUserId,
                users.GetValueOrDefault(l.AddedByUserId, "?"),
                terminals.GetValueOrDefault(l.AddedTerminalId, "?"),
                l.AddedAt,
                l.PrintedAt,
                l.IsVoided,
                l.IsGift,
                l.OriginalUnitPrice,
                l.Discount,
                l.VoidReason,
                // Present while an approval is outstanding on this line — the
                // kebab items disable off this, so it must track the real
                // state and not be a client-side guess.
                pendingDtos.FirstOrDefault(p => p.OrderLineId is { } id && id == l.Id).Dto))
            .ToList();

        // Balance due is the rounded bill minus every non-voided payment. Example: Total 1,247
        // rounding to 1,250 gives a rounding of 3, grand 1,250; after 1,000 is paid, 250 is due.
        // Overpayment makes it negative.
        return new TicketDetailDto(
            ticket.Id,
            ticket.Number,
            ticket.Status.ToString(),
            ticket.TableId,
            tableName,
            ticket.CustomerName,
            users.GetValueOrDefault(ticket.OpenedByUserId, "?"),
            ticket.OpenedAt,
            ticket.LastActivityAt,
            ticket.Note,
            ticket.Total,
            lineDtos,
            holder is null ? null : new LockDto(holder.TerminalId, holder.TerminalName, holder.UserId, holder.UserName),
            ticket.RowVersion,
            ticket.BillNumber,
            ticket.NewLineCount,
            failedJobs,
            ticket.Subtotal,
            ticket.DiscountTotal,
            TicketPrints.DiscountLabel(ticket),
            pendingDtos.Where(p => p.OrderLineId is null).Select(p => p.Dto).ToList(),
            payments,
            ticket.Total + rounding,
            rounding,
            (ticket.Total + rounding) - payments.Sum(p => p.Amount),
            ticket.ReceiptNumber,
            ticket.OpenedByUserId,
            VatLines(ticket));
    }

    // VAT is carried inside the gross, never added. The grand total already
    // includes it, so each rate is stated as included rather than subtracted
    // from Total; exempt lines are listed with their payable sum.
    public static IReadOnlyList<VatLineDto> VatLines(Ticket ticket)
    {
        // Only lines that count toward the bill and are not gifts enter the VAT breakdown, so a
        // free or uncounted line adds nothing to any rate.
        var counting = ticket.Lines.Where(l => l.Counts && !l.IsGift).ToList();
        var lines = counting
            .Where(l => !l.VatExempt)
            .GroupBy(l => l.VatRate)
            .OrderByDescending(g => g.Key)
            .Select(g => new VatLineDto($"Total includes VAT {g.Key:0.##}%", g.Sum(l => l.Vat)))
            .ToList();
        // The exempt row is added only when an exempt line exists, and it comes after the rated
        // rows, which run from the highest rate down.
        if (counting.Any(l => l.VatExempt))
            lines.Add(new VatLineDto("VAT exempt", counting.Where(l => l.VatExempt).Sum(l => l.Payable)));
        // An empty list means no counting lines, so no VAT rows are shown.
        return lines;
    }
}
