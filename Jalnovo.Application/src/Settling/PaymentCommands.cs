using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settling;

/// <summary>Taking payment, and taking one back (settle-ticket / money). Each method works on a ticket opened
/// for editing and commits its transaction once the change is saved.</summary>
public sealed class PaymentCommands(
    IJalnovoDb db,
    TicketEditing editing,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ShiftReader shifts,
    IAuditLog audit,
    TicketEvents events,
    TimeProvider clock)
{
    public async Task<TicketDetailDto> Add(Guid ticketId, AddPaymentRequest r, CancellationToken ct)
    {
        await using var edit = await editing.Open(ticketId, ct);
        await permissions.Require(edit.User, "ticket.settle", approval.ApprovalToken, ct);
        Ticket ticket = edit.Ticket;
        // The rounding you can see against the bill is the one that settles it.
        ticket.ApplyRounding(await MoneySettings.Rounding(db, ct));
        decimal remaining = ticket.Remaining;
        // Zero or a negative remaining amount means the bill is already covered, so no payment of
        // any kind is taken.
        if (remaining <= 0m) throw new DomainException("Nothing is left to pay.", "over_remaining");

        var day = await WorkPeriods.Current(db, ct) ?? throw new DomainException("The day isn't open.");
        // The payment is tied to the current day and to the cashier's shift on this terminal. Both
        // must exist before anything is built.
        CashierShift shift = await SettleShift.Require(shifts, edit.User.UserId, edit.TerminalId, ct);
        var rules = await PaymentSettings.Load(db, ct);

        // Who brought it is recorded only when the rules ask; otherwise, or when not given, it's whoever opened the ticket.
        Guid broughtBy = !rules.RecordBroughtBy ? ticket.OpenedByUserId : r.BroughtByUserId ?? ticket.OpenedByUserId;
        // This also checks a default that comes from the ticket's opener, so a ticket whose opener
        // no longer exists can't be settled.
        if (!await db.Users.AnyAsync(u => u.Id == broughtBy, ct)) throw new DomainException("Choose who brought it.");

        var payment = new Payment
        {
            TicketId = ticket.Id,
            Type = r.Type,
            TakenByUserId = edit.User.UserId,
            BroughtByUserId = broughtBy,
            TerminalId = edit.TerminalId,
            WorkPeriodId = day.Id,
            ShiftId = shift.Id,
            TakenAt = clock.GetUtcNow(),
        };

        switch (r.Type)
        {
            case PaymentType.Cash:
                // When neither Tendered nor Amount is given, the value falls to 0, and CheckMoney
                // rejects 0.
                decimal tendered = r.Tendered ?? r.Amount ?? 0m; // the cashier may give the amount instead of what was tendered
                CheckMoney(tendered, "cash received");
                payment.Tendered = tendered;
                // Cash may exceed the balance. The excess becomes change and is never taken.
                // Example: 1,000 tendered against 850 remaining gives Amount 850 and Change 150.
                payment.Amount = Math.Min(tendered, remaining);
                payment.Change = tendered - payment.Amount;
                break;
            case PaymentType.Mpesa:
                // A code the cashier types is always checked, even when the rules don't require
                // one. A blank entry counts as no code only when the rules allow that. A typed
                // code that CleanMpesaCode rejects fails here.
                string? code = !string.IsNullOrWhiteSpace(r.MpesaCode) || rules.MpesaCodeRequired
                    ? Payment.CleanMpesaCode(r.MpesaCode)
                        ?? throw new DomainException("Type the 10-character M-Pesa code from the SMS.", "mpesa_code_invalid")
                    : null;
                // Payments in every status are searched, so a removed payment still holds its
                // code.
                if (code is not null) await EnsureCodeUnused(code, ct);
                payment.MpesaCode = code;
                // Leaving Amount empty takes the whole remaining balance. M-Pesa and card are
                // never allowed above the balance, because they give no change.
                payment.Amount = Within(r.Amount ?? remaining, remaining, "M-Pesa");
                break;
            case PaymentType.Card:
                string? reference = r.CardReference?.Trim();
                if (reference is { Length: > Payment.MaxReferenceLength })
                    throw new DomainException($"The card reference can be at most {Payment.MaxReferenceLength} characters.");
                // A reference that is blank after trimming is stored as null, not as an empty
                // string.
                payment.CardReference = string.IsNullOrEmpty(reference) ? null : reference;
                payment.Amount = Within(r.Amount ?? remaining, remaining, "card");
                break;
            default:
                throw new DomainException("Choose cash, M-Pesa or card.");
        }

        ticket.Payments.Add(payment);
        db.Payments.Add(payment);
        ticket.Touch(payment.TakenAt);
        audit.Write(new AuditRecord("payment.added", nameof(Ticket), ticket.Id.ToString(), null,
            new { ticket.Number, Type = r.Type.ToString(), payment.Amount, payment.Tendered, payment.Change, payment.MpesaCode, payment.CardReference, BroughtBy = broughtBy }));

        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException e) when (payment.MpesaCode is not null && e is not DbUpdateConcurrencyException)
        {
            // No row lock covers a code (a taken one has no ticket to lock), so two in flight can both pass the
            // check above. The partial unique index settles it: the loser's save fails, the context is left
            // holding the winner's row, and the clear lets EnsureCodeUnused re-read and name that ticket.
            await edit.Transaction.RollbackAsync(ct);
            (db as DbContext)?.ChangeTracker.Clear();
            // Runs after the rollback and the tracker clear, so the query no longer sees this
            // request's payment and finds the code only on the row that won. It then throws
            // ConflictException naming that ticket. If it finds nothing, the original exception is
            // rethrown.
            await EnsureCodeUnused(payment.MpesaCode, ct);
            throw;
        }
        await edit.Transaction.CommitAsync(ct);
        // Listeners are told about the change only after the commit, so they never see a payment
        // that was rolled back.
        await events.Changed(ticket, ticket.TableId, ct);
        return await TicketDetails.Mine(db, ticket, edit.User, ct);
    }

    public async Task<TicketDetailDto> Remove(Guid ticketId, Guid paymentId, CancellationToken ct)
    {
        await using var edit = await editing.Open(ticketId, ct);
        await permissions.Require(edit.User, "ticket.settle", approval.ApprovalToken, ct);
        Payment payment = edit.Ticket.Payments.FirstOrDefault(p => p.Id == paymentId)
            ?? throw new NotFoundException("That payment is not on this ticket.");
        // Only Pending payments can be removed. Any other status counts as final.
        if (payment.Status != PaymentStatus.Pending)
            throw new DomainException("This payment is final and can't be removed.", "payment_final");

        DateTimeOffset now = clock.GetUtcNow();
        // The row is kept and marked Removed rather than deleted, so the audit record and the used
        // M-Pesa code stay traceable.
        payment.Status = PaymentStatus.Removed;
        payment.RemovedAt = now;
        payment.RemovedByUserId = edit.User.UserId;
        edit.Ticket.Touch(now);
        audit.Write(new AuditRecord("payment.removed", nameof(Ticket), edit.Ticket.Id.ToString(),
            new { edit.Ticket.Number, Type = payment.Type.ToString(), payment.Amount, payment.MpesaCode }, null));
        // Saving happens before the commit, so the status change is written inside the transaction
        // opened for the ticket.
        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);
        await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);
        return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
    }

    // -------------------------------------------------------------- helpers
    /// <summary>Throws if the code is taken, naming the ticket, where it is, and the time (without seconds).</summary>
    private async Task EnsureCodeUnused(string code, CancellationToken ct)
    {
        var used = await db.Payments.AsNoTracking()
            .Where(p => p.MpesaCode == code)
            .Select(p => new { p.TicketId, p.TakenAt })
            .FirstOrDefaultAsync(ct);
        if (used is null) return;

        var ticket = await db.Tickets.AsNoTracking().Include(k => k.Table).FirstAsync(k => k.Id == used.TicketId, ct);

        // The lowest-Id settings row supplies the time zone, so the result is the same whenever
        // more than one row exists.
        string? timeZone = await db.BusinessSettings.AsNoTracking()
            .OrderBy(s => s.Id).Select(s => s.TimeZone).FirstOrDefaultAsync(ct);
        DateTimeOffset when = BusinessClock.ToLocal(used.TakenAt, BusinessTimeZone.Find(timeZone));

        throw new ConflictException(
            $"Code {code} was already used on #{ticket.Number} ({TicketPrints.Where(ticket)}, {when:HH:mm}).",
            "mpesa_code_used");
    }

    private static void CheckMoney(decimal amount, string what)
    {
        // An amount must be above 0, have at most two decimal places, and be no more than
        // 10,000,000. For example, 12.345 is rejected.
        if (amount <= 0m || decimal.Round(amount, 2) != amount || amount > 10000000m)
            throw new DomainException($"Enter the {what} as an amount above 0.");
    }

    /// <summary>The amount taken: positive, no more than the balance, to the cent.</summary>
    private static decimal Within(decimal amount, decimal remaining, string what)
    {
        CheckMoney(amount, what + " amount");
        if (amount > remaining) throw new DomainException(
            $"The {what} amount can't be more than the {remaining:#,##0.##} remaining.", "over_remaining");
        return amount;
    }
}
