/*
 * Records a cash pay-out or a drop to the safe against the caller's own open, not yet counted
 * shift. Move validates the amount and note, requires an active expense category for pay-outs, and
 * refuses to take the drawer below zero. It then checks permission, stages the movement, posts it
 * to the ledger and prints a slip. Finally it writes an audit entry, saves the changes and returns
 * the refreshed shift view.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Cash;

public sealed class DrawerMovements(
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
    /// <summary>
    /// Applies to the note after trimming.
    /// </summary>
    private const int MaximumLength = 200;

    /// <summary>Take money out for something bought or paid.</summary>
    public Task<ShiftDto> PayOut(Guid shiftId, DrawerMovementRequest r, CancellationToken ct)
        => Move(shiftId, DrawerMovementKind.PayOut, r, ct);

    /// <summary>Move cash out into the safe, as the shift runs.</summary>
    public Task<ShiftDto> Drop(Guid shiftId, DrawerMovementRequest r, CancellationToken ct)
        => Move(shiftId, DrawerMovementKind.Drop, r, ct);

    private async Task<ShiftDto> Move(Guid shiftId, DrawerMovementKind kind, DrawerMovementRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        var shift = await OwnOpenShift.Load(db, shiftId, user.UserId, ct);
        // A counted shift takes no further movements; it has to be closed instead.
        if (shift.CountedAt is not null)
            throw new ConflictException("The cash is counted already. Close the shift first.", code: "already_counted");
        // Only positive amounts with at most two decimals pass: 12.30 is accepted, while 12.345
        // rounds to 12.34, differs, and is rejected.
        if (r.Amount <= 0 || decimal.Round(r.Amount, 2) != r.Amount)
            throw new DomainException("Enter an amount above 0.");
        var note = r.Note?.Trim();
        if (note is not null && note.Length > MaximumLength)
            throw new DomainException($"The note can be at most {MaximumLength} characters.");

        ExpenseCategory? category = null;
        if (kind is DrawerMovementKind.PayOut)
        {
            // The category must exist and be active. For drops, CategoryId is ignored and the
            // category stays null.
            category = await db.ExpenseCategories.FirstOrDefaultAsync(c => c.Id == r.CategoryId && c.Active, ct)
                ?? throw new DomainException("Choose what the money was for.");
            if (string.IsNullOrEmpty(note))
                throw new DomainException("Add a note saying what was bought or paid.");
        }

        // Pulling out more than the drawer holds cannot be right: the drawer would go below 0.
        var figures = await reader.Figures(shift.Id, ct);
        var expected = figures.Expected(shift.OpeningFloat);
        // Example: if the drawer is expected to hold 80, then 80 is allowed and leaves 0, while
        // 80.01 is refused.
        if (r.Amount > expected)
            throw new DomainException($"The drawer should only have {expected:#,##0.##}; that would take it below 0.",
                code: "drawer_below_zero");

        // Pay-outs need "cash.expense" and drops need "ticket.settle". The approval token can
        // bring another user's grant, which is stored as ApprovedByUserId.
        var grant = await permissions.Require(user, kind is DrawerMovementKind.PayOut ? "cash.expense" : "ticket.settle",
            approval.ApprovalToken, ct);

        var at = clock.GetUtcNow();
        var move = new DrawerMovement
        {
            ShiftId = shift.Id,
            WorkPeriodId = shift.WorkPeriodId,
            Kind = kind,
            Amount = r.Amount,
            CategoryId = category?.Id,
            CategoryName = category?.Name,
            Note = string.IsNullOrEmpty(note) ? null : note,
            ByUserId = user.UserId,
            ApprovedByUserId = grant.ApprovedByUserId,
            TerminalId = shift.TerminalId,
            At = at,
        };
        // The movement is only added to the context here; it is persisted by the SaveChangesAsync
        // call at the end.
        db.DrawerMovements.Add(move);
        await ledger.Post(ShiftPosting.Movement(shift, move, at), ct);

        // The approver's name is looked up only when someone approved; an unknown id gives null.
        var approver = grant.ApprovedByUserId is { } approverId
            ? (await reader.Names([approverId], ct)).GetValueOrDefault(approverId) : null;
        var printed = await prints.Print(shift.TerminalId,
            (style, business, local) => CashSlips.Movement(move, business, user.TerminalName ?? "", user.Name, approver, local, style), ct);

        audit.Write(new AuditRecord(kind is DrawerMovementKind.PayOut ? "shift.pay_out" : "shift.cash_drop",
            "CashierShift", shift.Id.ToString(),
            null,
            new { amount = r.Amount, category = category?.Name, note, printed = printed?.Id },
            ApprovedByUserId: grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
        // The returned view is rebuilt after saving, so it includes the new movement.
        return await reader.View(shift, user.UserId, ct);
    }
}
