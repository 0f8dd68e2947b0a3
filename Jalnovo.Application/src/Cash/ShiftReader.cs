using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Money;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Cash;

/// <summary>Reads and projects a cashier's shift: figures, the cash-out rows and the cash each
/// waiter brought over.</summary>
public sealed class ShiftReader
{
    private readonly IJalnovoDb db;

    public ShiftReader(IJalnovoDb db)
    {
        this.db = db;
    }

    /// <summary>The cashier's open shift at this till, or <c>null</c>.</summary>
    public Task<CashierShift?> OpenFor(Guid userId, Guid terminalId, CancellationToken ct) =>
        db.CashierShifts.FirstOrDefaultAsync(s => s.CashierUserId == userId && s.TerminalId == terminalId
            && s.Status == ShiftStatus.Open, ct);

    /// <summary>
    /// Totals one shift in memory from two queries. Removed payments are left out of every payment
    /// figure.
    /// </summary>
    public async Task<ShiftFigures> Figures(Guid shiftId, CancellationToken ct)
    {
        // The missing-code flag is worked out in the query and applies only to mobile-money
        // payments with no code stored.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.ShiftId == shiftId && p.Status != PaymentStatus.Removed)
            .Select(p => new { p.Type, p.Amount, NoCode = p.Type == PaymentType.Mpesa && p.MpesaCode == null })
            .ToListAsync(ct);

        var movements = await db.DrawerMovements.AsNoTracking()
            .Where(m => m.ShiftId == shiftId)
            .Select(m => new { m.Kind, m.Amount, m.CategoryName })
            .ToListAsync(ct);

        // The mobile-money and card figures are counts of payments, and the matching amount
        // figures are sums. Pay-outs with no category are grouped under "Other", so two
        // uncategorised 50 rows and one 30 row give a single "Other" line of 130.
        return new ShiftFigures(
            CashSettled: payments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
            PayOuts: movements.Where(m => m.Kind == DrawerMovementKind.PayOut).Sum(m => m.Amount),
            Drops: movements.Where(m => m.Kind == DrawerMovementKind.Drop).Sum(m => m.Amount),
            MpesaCount: payments.Count(p => p.Type == PaymentType.Mpesa),
            MpesaTotal: payments.Where(p => p.Type == PaymentType.Mpesa).Sum(p => p.Amount),
            CardCount: payments.Count(p => p.Type == PaymentType.Card),
            CardTotal: payments.Where(p => p.Type == PaymentType.Card).Sum(p => p.Amount),
            PayOutsByCategory: movements.Where(m => m.Kind == DrawerMovementKind.PayOut)
                .GroupBy(m => m.CategoryName ?? "Other")
                .Select(g => (Reference: g.Key, Amount: g.Sum(m => m.Amount)))
                .ToList(),
            MpesaNoCodeCount: payments.Count(p => p.NoCode),
            MpesaNoCodeTotal: payments.Where(p => p.NoCode).Sum(p => p.Amount));
    }

    /// <summary>Projects a shift for display and for the cash-up slip: its figures, the count as submitted,
    /// the receipts it settled, the waiters who brought cash and the drawer movements. Expected is the figure
    /// frozen at the count, else the drawer as it stands; Counted and Difference stay null until the count.</summary>
    public async Task<ShiftDto> View(CashierShift shift, Guid viewer, CancellationToken ct)
    {
        var s = shift.Id;

        var figures = await Figures(s, ct);
        var settings = await CashSettings.Load(db, ct);
        var count = CashCount.Parse(shift.CountJson);

        // The pay-out choices: active categories only.
        var categories = await db.ExpenseCategories.AsNoTracking()
            .Where(c => c.Active)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new ExpenseCategoryDto(c.Id, c.Name, c.Active,
                db.DrawerMovements.Any(m => m.CategoryId == c.Id), c.RowVersion))
            .ToListAsync(ct);

        // Names are needed for the cashier, the supervisor who signed off and everyone who moved
        // drawer cash. Repeated ids are dropped by Names.
        var moves = await db.DrawerMovements.AsNoTracking()
            .Where(m => m.ShiftId == s)
            .OrderBy(m => m.At)
            .ToListAsync(ct);
        var names = await Names(
            new[] { shift.CashierUserId, shift.SignedOffByUserId ?? shift.CashierUserId }
                .Concat(moves.Select(m => m.ByUserId)),
            ct);
        var terminal = await db.Terminals.AsNoTracking().Where(t => t.Id == shift.TerminalId)
            .Select(t => t.Name).FirstOrDefaultAsync(ct);

        // The receipts this shift settled, for the "No. first-last" line.
        var receipts = await db.Tickets.AsNoTracking()
            .Where(k => k.SettledShiftId == s && k.ReceiptNumber != null)
            .Select(k => k.ReceiptNumber!.Value)
            .ToListAsync(ct);

        return new ShiftDto(
            shift.Id,
            shift.Status.ToString(),
            shift.CashierUserId,
            names.GetValueOrDefault(shift.CashierUserId, "?"),
            shift.TerminalId,
            terminal ?? "?",
            shift.OpenedAt,
            shift.ClosedAt,
            shift.OpeningFloat,
            figures.CashSettled,
            figures.PayOuts,
            figures.Drops,
            shift.Expected ?? figures.Expected(shift.OpeningFloat),
            figures.MpesaCount,
            figures.MpesaTotal,
            figures.CardCount,
            figures.CardTotal,
            settings.BlindCount,
            shift.CountedAt is not null,
            count.Notes ?? new Dictionary<string, int>(),
            count.Coins ?? 0,
            shift.Counted,
            shift.Difference,
            shift.Note,
            shift.SignedOffByUserId is { } by ? names.GetValueOrDefault(by, "?") : null,
            receipts.Count,
            receipts.Count == 0 ? null : receipts.Min(),
            receipts.Count == 0 ? null : receipts.Max(),
            settings.Denominations,
            await Waiters(shift, ct),
            moves.Select(m => new DrawerMovementDto(
                    m.Id,
                    m.Kind.ToString(),
                    m.Amount,
                    m.CategoryName,
                    m.Note,
                    names.GetValueOrDefault(m.ByUserId, "?"),
                    m.At))
                .ToList(),
            categories,
            figures.MpesaNoCodeCount,
            figures.MpesaNoCodeTotal);
    }

    /// <summary>The per-waiter list of a shift, read from the stored payments.</summary>
    public async Task<IReadOnlyList<WaiterCashDto>> Waiters(CashierShift shift, CancellationToken ct)
    {
        // Only cash payments that were not removed count as money handed over.
        var brought = await db.Payments.AsNoTracking()
            .Where(p => p.ShiftId == shift.Id && p.Status != PaymentStatus.Removed
                && p.Type == PaymentType.Cash)
            .Select(p => new
            {
                p.BroughtByUserId,
                p.Amount,
            })
            .ToListAsync(ct);

        // Open tickets are read across all shifts, not only this one, and each is counted against
        // the waiter who opened it.
        var open = await db.Tickets.AsNoTracking()
            .Where(t => t.Status == TicketStatus.Open)
            .Select(t => t.OpenedByUserId)
            .ToListAsync(ct);

        // Only waiters who handed in cash during this shift are listed. A waiter who has open
        // tickets but handed in no cash does not appear.
        var ids = brought.Select(b => b.BroughtByUserId).Distinct().ToList();
        var names = await Names(ids, ct);

        // Users without a stored name are shown as "?", and the list is sorted by the name as
        // shown.
        return ids.Select(id => new WaiterCashDto(
                    id,
                    names.GetValueOrDefault(id, "?"),
                    brought.Where(b => b.BroughtByUserId == id).Sum(b => b.Amount),
                    open.Count(o => o == id)))
            .OrderBy(w => w.Name)
            .ToList();
    }

    /// <summary>
    /// Ids are deduplicated before the query. Ids with no matching user are left out of the
    /// dictionary, so callers must supply a fallback name.
    /// </summary>
    public async Task<Dictionary<Guid, string>> Names(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        return await db.Users.AsNoTracking()
            .Where(u => list.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);
    }
}
