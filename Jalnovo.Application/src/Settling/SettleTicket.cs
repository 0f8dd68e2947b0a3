using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Events;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settling;

/// <summary>
/// Takes the money and closes the ticket — the path the cashier uses every time there's a
/// customer in front of them.
///
/// Everything happens on the ticket itself. The receipt number is taken here because until the
/// ticket is settled there isn't one — a ticket that's dropped, merged away, closed as voided
/// or transferred never held a receipt number anyone kept.
/// </summary>
public sealed class SettleTicket(
    IJalnovoDb db, ICurrentSession session, TicketEditing editing, IPermissionService permissions,
    IApprovalTokenSource approval, ITicketDatabase tickets, ILedgerPostingService ledger,
    TicketPrints prints, SessionKeeper sessions, ShiftReader shifts, IAuditLog audit,
    IPosEvents posEvents, TicketEvents events, TimeProvider clock)
{
    /// <summary>
    /// Settles the ticket and, if the till is set that way, signs the cashier out. The
    /// ticket is settled before any of that — its sale and its receipt number are already
    /// in the database by the time the session ends, so logging out can't undo either of
    /// them.
    /// </summary>
    public async Task<SettleResult> Execute(Guid ticketId, CancellationToken ct)
    {
        // Settling runs and commits first, so a failure in the logout steps below can't leave the
        // ticket half settled.
        var settled = await Settle(ticketId, ct);

        var settings = await PosSettings.Load(db, ct);
        var user = session.RequireUser();
        if (!settings.LogoutAfterSettle)
        {
            return settled;
        }

        // A user with no session id has nothing to end, so the ticket is settled but the cashier
        // stays signed in.
        if (user.SessionId is not { } sessionId)
        {
            return settled;
        }

        await sessions.End(sessionId, "logout", ct);
        return settled with { LogOut = true };
    }

    private async Task<SettleResult> Settle(Guid ticketId, CancellationToken ct)
    {
        var edit = await editing.Open(ticketId, ct);
        try
        {
            // The permission check comes before any reads of the ticket's state, so an
            // unauthorised user learns nothing about what would block settling.
            await permissions.Require(edit.User, "ticket.settle", approval.ApprovalToken, ct);

            var ticket = edit.Ticket;
            await SettleChecks.EnsureNoPendingRequests(db, ticket.Id, ct);

            // Pending lines have not gone out to print yet, so settling now would charge for items
            // the kitchen or bar never saw.
            var unprinted = ticket.Lines.Count(l => l.Status == OrderLineStatus.New);
            if (unprinted > 0)
            {
                throw new ConflictException(
                    unprinted == 1
                        ? "1 item hasn't been printed."
                        : $"{unprinted} items haven't been printed.",
                    code: "unprinted");
            }

            var rounding = await MoneySettings.Rounding(db, ct);
            // Rounding is applied before the balance check, so Remaining is measured against the
            // rounded amount due rather than the raw total.
            ticket.ApplyRounding(rounding);

            // Both underpayment and overpayment are refused, so a settled ticket always balances
            // exactly to zero.
            if (ticket.Remaining != 0m)
            {
                throw new ConflictException(
                    ticket.Remaining > 0m
                        ? $"{ticket.Remaining:#,##0.##} is still to pay."
                        : "The payments are more than the amount due.",
                    code: "not_paid");
            }

            var period = await WorkPeriods.Current(db, ct)
                ?? throw new DomainException("The day isn't open.");

            // The shift is looked up before any field changes, so a cashier with no shift is
            // refused while the ticket is still untouched.
            var shift = await SettleShift.Require(shifts, edit.User.UserId, edit.TerminalId, ct);

            var now = clock.GetUtcNow();
            ticket.Status = TicketStatus.Settled;
            ticket.SettledAt = now;
            ticket.SettledByUserId = edit.User.UserId;
            ticket.SettledTerminalId = edit.TerminalId;
            ticket.SettledShiftId = shift.Id;
            // The receipt number is taken only after every refusal above has passed, so a rejected
            // settle never takes a number.
            ticket.ReceiptNumber = await tickets.NextReceiptNumber(ct);
            ticket.ClearLock();
            ticket.Touch(now);

            // Only payments that count are settled and posted, oldest first; the same list feeds
            // the ledger, the audit record and the change total.
            var payments = ticket.Payments.Where(p => p.Counts).OrderBy(p => p.TakenAt).ToList();
            foreach (var payment in payments)
            {
                payment.Status = PaymentStatus.Final;
            }

            // One entry for the whole sale, not one per payment. A ticket split three ways should
            // still produce one journal entry — otherwise the report at the end of the day shows
            // three sales when there was one.
            var sale = SalePosting.Draft(
                ticket, payments, period.Id, now, ticket.SettledShiftId);
            if (sale is not null)
            {
                await ledger.Post(sale, ct);
            }

            // The receipt is printed while the transaction is still open, so it reads the settled
            // status and the receipt number just set.
            var receipt = await prints.Receipt(ticket, edit.TerminalId, copy: false, ct);

            var expired = await ApprovalExpiry.ForTickets(
                db, [ticket.Id], "The ticket is no longer open.", now, ct);

            var change = payments.Sum(p => p.Change ?? 0m);
            audit.Write(new AuditRecord("ticket.settled", "Ticket", ticket.Id.ToString(),
                OldValue: new
                {
                    ticket.Number,
                    Status = TicketStatus.Open.ToString()
                },
                NewValue: new
                {
                    Status = nameof(TicketStatus.Settled),
                    ticket.ReceiptNumber,
                    ticket.Total,
                    ticket.RoundingAmount,
                    ticket.AmountDue,
                    Change = change,
                    ReceiptPrintJobId = receipt?.Id,
                    Payments = payments.Select(p => new
                    {
                        Type = p.Type.ToString(),
                        p.Amount,
                        p.MpesaCode
                    })
                }));

            // Save and commit come before the change and expiry events are published, so listeners
            // never see a state that could still roll back.
            await db.SaveChangesAsync(ct);
            await edit.Transaction.CommitAsync(ct);
            await events.Changed(ticket, ticket.TableId, ct);
            await ApprovalExpiry.Publish(posEvents, expired, ct);

            return new SettleResult(
                TicketId: ticket.Id,
                ReceiptNumber: ticket.ReceiptNumber!.Value,
                Total: ticket.AmountDue,
                Change: change);
        }
        finally
        {
            // The edit is disposed on both success and failure, so the ticket lock and the
            // transaction are let go even when a check throws.
            await edit.DisposeAsync();
        }
    }
}
