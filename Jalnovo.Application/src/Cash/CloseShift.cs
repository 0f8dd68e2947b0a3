using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Cash;

/// <summary>
/// The in-person cash-up at the till, once the cashier has submitted their count.
///
/// <para>
/// The expected figure is the server's own sum (<see cref="ShiftReader"/>). The difference is what the
/// cashier counted less that, so it is negative when they are short and positive when they are over.
/// </para>
///
/// <para>
/// A cashier closes their own shift without further checks; closing somebody else's needs
/// <c>day.open_close</c>. Either way the sign-off is taken against the cashier whose shift it is
/// (<see cref="IPermissionService.RequireSignOff(string, string, Guid, CancellationToken)"/>).
/// </para>
///
/// <para>
/// Cash taken on a ticket that is still part-paid is settled before the shift closes: a pending
/// tender on this shift blocks the close, whoever is closing.
/// </para>
/// </summary>
public sealed class CloseShift
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly ShiftReader _reader;
    private readonly ILedgerPostingService _ledger;
    private readonly CashPrints _prints;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    public CloseShift(
        IJalnovoDb db,
        ICurrentSession session,
        IPermissionService permissions,
        IApprovalTokenSource approval,
        ShiftReader reader,
        ILedgerPostingService ledger,
        CashPrints prints,
        IAuditLog audit,
        TimeProvider clock)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _approval = approval;
        _reader = reader;
        _ledger = ledger;
        _prints = prints;
        _audit = audit;
        _clock = clock;
    }

    public async Task<ShiftDto> Execute(Guid id, CancellationToken ct)
    {
        var me = _session.RequireUser();
        var shift = await _db.CashierShifts.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new NotFoundException("Shift not found.");

        // A cashier closes their own shift and nothing else needs asking.
        if (shift.CashierUserId != me.UserId)
        {
            // This check runs only when the shift belongs to someone else. A cashier closing their
            // own shift skips it.
            var have = await _permissions.Check(me, "day.open_close", ct);
            if (have != PermissionValue.Allowed)
                throw new ForbiddenException("This is another cashier's shift.", "not_your_shift");
        }

        if (!shift.IsOpen) throw new ConflictException("This shift is closed already.", "shift_closed");
        if (shift.CountedAt is null || shift.Counted is null)
            throw new ConflictException("Count the cash and submit the count first.", "not_counted");

        // This cannot be null here, because the check above rejects a missing count.
        var counted = shift.Counted.Value;

        // Cash taken on a ticket that is still part-paid is settled before the shift closes: a
        // pending tender on this shift blocks the close, whoever is closing.
        var unsettled = await _db.Payments.AsNoTracking()
            .Where(p => p.ShiftId == shift.Id
                     && p.Status == PaymentStatus.Pending
                     && p.Type == PaymentType.Cash)
            .Select(p => _db.Tickets.Where(k => k.Id == p.TicketId).Select(k => k.Number).First())
            .Distinct()
            .ToListAsync(ct);

        // Any pending tender blocks the close, even for a caller holding day.open_close.
        if (unsettled.Count > 0)
        {
            var ids = unsettled
                .Select(n => $"#{n}");
            throw new ConflictException(
                $"Cash taken on part-paid ticket{(unsettled.Count == 1 ? "" : "s")} " +
                $"{string.Join(", ", ids)} is still pending. Settle them or remove the payments first.",
                "pending_cash");
        }

        // The sign-off is taken against the shift's cashier, not the caller. It comes after the
        // blocking checks, so a shift that cannot close asks for no sign-off.
        var signedOffBy = await _permissions.RequireSignOff(
            "day.open_close", _approval.ApprovalToken, shift.CashierUserId, ct);

        var now = _clock.GetUtcNow();
        var figures = await _reader.Figures(shift.Id, ct);
        var expected = figures.Expected(shift.OpeningFloat);
        // Negative means short and positive means over. For example, a count of 480 against an
        // expected 500 gives -20.
        var difference = counted - expected;

        // One transaction for the close and the posting.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The Status filter makes the close happen only once. Of two closes racing on the same
        // shift, only one finds it still open, and the other updates no rows.
        var closedRows = await _db.CashierShifts
            .Where(s => s.Id == id && s.Status == ShiftStatus.Open)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.Status, ShiftStatus.Closed)
                .SetProperty(s => s.ClosedAt, now)
                .SetProperty(s => s.SignedOffByUserId, signedOffBy)
                .SetProperty(s => s.Expected, expected)
                .SetProperty(s => s.Difference, difference)
                .SetProperty(s => s.RowVersion, s => s.RowVersion + 1), ct);

        // Any count other than one means the shift stopped being open after it was read above, so
        // nothing is posted or printed for this call.
        if (closedRows != 1)
            throw new ConflictException("This shift was closed by someone else just now.", "shift_closed");

        // The shift was read without tracking, so these assignments do not go to the database.
        // They only let the posting, the view and the slip see the closed values already written
        // by the update.
        shift.Status = ShiftStatus.Closed;
        shift.ClosedAt = now;
        shift.SignedOffByUserId = signedOffBy;
        shift.Expected = expected;
        shift.Difference = difference;

        var draft = ShiftPosting.Close(shift, counted, difference, now);
        // When the close gives nothing to post, the close goes ahead with no ledger entry.
        if (draft is not null)
            await _ledger.Post(draft, ct);

        var view = await _reader.View(shift, me.UserId, ct);
        var print = await _prints.Print(shift.TerminalId, (style, business, local) => CashSlips.CashUp(view, business, local, style), ct);

        _audit.Write(new AuditRecord(
            Action: "shift.closed",
            EntityType: nameof(CashierShift),
            EntityId: shift.Id.ToString(),
            OldValue: new { Status = ShiftStatus.Open.ToString() },
            NewValue: new { Status = ShiftStatus.Closed.ToString(), Counted = counted, Expected = expected, Difference = difference, PrintJobId = print?.Id },
            ApprovedByUserId: signedOffBy));

        // Saving and committing come last, so a failure anywhere before this point leaves the
        // transaction uncommitted and the shift update with it.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return view;
    }
}
