using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Cash;

/// <summary>
/// Start the shift — sit at a drawer and take ownership of the tills.
///
/// A shift places an order and accepts a customer's money, so it can only
/// start on a day that is open — and that is enforced at the door, server-side.
///
/// A cashier has one open shift at a time, and a drawer has one open shift at
/// a time. Both are checked up front to give a plain answer to "you already
/// have one open"; when the save fails because a concurrent open won the race,
/// the check runs again to say what happened.
/// </summary>
public sealed class OpenShift(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ShiftReader reader,
    Jalnovo.Application.Ledger.ILedgerPostingService ledger,
    Jalnovo.Application.Auditing.IAuditLog audit,
    TimeProvider clock)
{
    public async Task<ShiftDto> Execute(OpenShiftRequest request, CancellationToken ct)
    {
        var user = session.RequireUser();
        if (user.TerminalId is not { } terminalId)
            throw new ForbiddenException("A shift is opened on a terminal (its drawer).", "terminal_required");

        await permissions.Require(user, "ticket.settle", approval.ApprovalToken, ct);

        // The shift is tied to the current work period, and without an open day there is none to
        // tie it to.
        var day = await WorkPeriods.Current(db, ct)
            ?? throw new DomainException("The day isn't open yet. A supervisor must open it first.", "day_closed");

        // Runs before anything is added to the context, so a cashier or drawer that is already
        // busy fails without side effects.
        await EnsureFree(user.UserId, terminalId, ct);

        var settings = await CashSettings.Load(db, ct);
        // Counted denominations take priority. With no counts in the request, the configured
        // default float is used.
        var @float = request.Float?.Amount(settings.Denominations) ?? settings.DefaultFloat;
        // A negative float or one with more than two decimals (e.g. 12.345) is rejected. 12.30
        // passes because decimal.Round(12.30, 2) equals it.
        if (@float < 0 || decimal.Round(@float, 2) != @float)
            throw new DomainException("Enter the float as an amount of 0 or more.");

        var now = clock.GetUtcNow();
        var shift = new CashierShift
        {
            CashierUserId = user.UserId,
            TerminalId = terminalId,
            WorkPeriodId = day.Id,
            OpeningFloat = @float,
            FloatCountsJson = request.Float?.ToJson(),
            OpenedAt = now,
        };
        db.CashierShifts.Add(shift);
        // A ledger posting is made only when ShiftPosting returns a draft. Otherwise the shift
        // still opens with no posting.
        if (ShiftPosting.Float(shift, now) is { } draft)
            await ledger.Post(draft, ct);

        audit.Write(new AuditRecord("shift.opened", nameof(CashierShift), shift.Id.ToString(), null,
            new { user.TerminalName, @float }));

        try
        {
            // The shift row, the ledger draft and the audit entry are saved together in this one
            // call, so a failure here leaves none of them behind.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
        {
            // A concurrent OpenShift may have won the race — clear the
            // now-invalid change tracker and check what actually happened.
            (db as DbContext)?.ChangeTracker.Clear();
            // Re-running the check turns a lost race into the same conflict message the up-front
            // check gives. If no open shift turns up, the original save error is rethrown
            // unchanged.
            await EnsureFree(user.UserId, terminalId, ct);
            throw;
        }

        return await reader.View(shift, user.UserId, ct);
    }

    private async Task EnsureFree(Guid userId, Guid terminalId, CancellationToken ct)
    {
        // Only open shifts count. A closed shift on any drawer never blocks a new one.
        var mine = await db.CashierShifts.AsNoTracking()
            .Where(s => s.CashierUserId == userId && s.Status == ShiftStatus.Open)
            .Select(s => db.Terminals.Where(t => t.Id == s.TerminalId).Select(t => t.Name).FirstOrDefault())
            .FirstOrDefaultAsync(ct);
        if (mine is not null)
            throw new ConflictException($"You already have a shift open on {mine}. Close it first.", "shift_already_open");

        // Looks the drawer's holder up by name so the message can say whose shift must be closed.
        var busy = await db.CashierShifts.AsNoTracking()
            .Where(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Open)
            .Select(s => new
            {
                Terminal = db.Terminals.Where(t => t.Id == s.TerminalId).Select(t => t.Name).FirstOrDefault(),
                Cashier = db.Users.Where(u => u.Id == s.CashierUserId).Select(u => u.Name).FirstOrDefault(),
            })
            .FirstOrDefaultAsync(ct);
        if (busy is not null)
            throw new ConflictException(
                $"{busy.Terminal}'s drawer is in {busy.Cashier}'s shift. {busy.Cashier} must close it first.",
                "drawer_in_use");
    }
}
