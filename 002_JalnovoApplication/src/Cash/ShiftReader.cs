using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.People;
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
    /// Totals one shift in memory from two queries. Refunded payments are left out of every payment
    /// figure.
    /// </summary>
    public async Task<ShiftFigures> Figures(Guid shiftId, CancellationToken ct)
    {
        // The missing-code flag is worked out in the query and applies only to mobile-money
        // payments with no code stored.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.ShiftId == shiftId && p.Status != TicketStatus.Refunded)
            .Select(p => new { p.Type, p.Amount, NoCode = p.Type == PaymentType.Mpesa && p.MpesaCode == null })
            .ToListAsync(ct);

        var movements = await db.DrawerMovements.AsNoTracking()
            .Where(m => m.ShiftId == shiftId)
            .Select(m => new { m.Kind, m.Amount, m.CategoryName })
            .ToListAsync(ct);

        // The mobile-money and card figures are counts of payments, and the matching amount
        // figures are sums. Cash-out rows with no category are grouped under "Other", so two
        // uncategorised 50 rows and one 30 row give a single "Other" line of 130.
        return new ShiftFigures(
            Cash: payments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
            PaidIn: movements.Where(m => m.Kind == DrawerMovementKind.In).Sum(m => m.Amount),
            CashOut: movements.Where(m => m.Kind == DrawerMovementKind.Out).Sum(m => m.Amount),
            Mpesa: payments.Count(p => p.Type == PaymentType.Mpesa),
            MpesaAmount: payments.Where(p => p.Type == PaymentType.Mpesa).Sum(p => p.Amount),
            Card: payments.Count(p => p.Type == PaymentType.Card),
            CardAmount: payments.Where(p => p.Type == PaymentType.Card).Sum(p => p.Amount),
            CashOutLines: movements.Where(m => m.Kind == DrawerMovementKind.Out)
                .GroupBy(m => m.CategoryName ?? "Other")
                .Select(g => (Category: g.Key, Amount: g.Sum(m => m.Amount)))
                .ToList(),
            NoCodeCount: payments.Count(p => p.NoCode),
            NoCodeAmount: payments.Where(p => p.NoCode).Sum(p => p.Amount));
    }

    /// <summary>Projects a shift for display: the viewer's own target (opening + their own paid
    /// rows), the waiters brought over, and — once closed — the counted and over/short figures.</summary>
    public async Task<ShiftDto> View(CashierShift shift, Guid viewer, CancellationToken ct)
    {
        var s = shift.Id;

        var figures = await Figures(s, ct);
        var myExpected = figures.MyTarget(shift.Opening, viewer);
        // Drawer cash is the opening float plus cash takings and paid-in money, minus cash taken
        // out. For example, 1000 + 5000 + 200 - 700 = 5500. Mobile-money and card takings never
        // reach the drawer, so they are left out.
        var cashInHand = shift.Opening + figures.Cash + figures.PaidIn - figures.CashOut;

        var currency = (await db.GetSettingsAsync<CashSettings>(ct)).Currency;

        // Display labels only: people the views show need a readable "took it" name.
        var categories = await db.ExpenseCategories.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new ExpenseCategoryDto(c.Id, c.Name))
            .ToListAsync(ct);

        // Names are needed for the cashier, every waiter who brought a payment and everyone who
        // moved drawer cash. Repeated ids are dropped by Names.
        var names = await Names(
            new[] { shift.CashierUserId }
                .Concat(await db.Payments.AsNoTracking().Where(p => p.ShiftId == s).Select(p => p.BroughtByUserId).ToListAsync(ct))
                .Concat(await db.DrawerMovements.AsNoTracking().Where(m => m.ShiftId == s).Select(m => m.ByUserId).ToListAsync(ct)),
            ct);

        // Casting to a nullable value makes a shift with no drawer movements give null rather than
        // the default DateTimeOffset.
        var latest = await db.DrawerMovements.AsNoTracking()
            .Where(m => m.ShiftId == s)
            .OrderByDescending(m => m.At)
            .Select(m => (DateTimeOffset?)m.At)
            .FirstOrDefaultAsync(ct);

        // Both manual and automatic closing count as closed, and the next flag marks the automatic
        // case.
        return new ShiftDto(
            shift.Id,
            shift.TerminalId,
            names.GetValueOrDefault(shift.CashierUserId, "?"),
            shift.OpenedAt,
            shift.ClosedAt,
            shift.Status is ShiftStatus.Closed or ShiftStatus.ClosedAuto,
            shift.Status == ShiftStatus.ClosedAuto,
            shift.Opening,
            figures.PaidIn,
            figures.CashOut,
            cashInHand,
            myExpected,
            shift.Counted,
            shift.Counted - myExpected,
            LastCashAt: latest,
            CloseNote: shift.CloseNote,
            Currency: currency,
            ExpenseCategories: categories,
            Movements: (await db.DrawerMovements.AsNoTracking()
                    .Where(m => m.ShiftId == s)
                    .OrderBy(m => m.At)
                    .Select(m => new
                    {
                        m.Id, m.Kind, m.Amount, m.CategoryName, m.Note, m.ByUserId, m.At,
                    })
                    .ToListAsync(ct))
                .Select(m => new DrawerMovementDto(
                    m.Id,
                    m.Kind.ToString(),
                    m.Amount,
                    m.CategoryName,
                    m.Note,
                    names.GetValueOrDefault(m.ByUserId, "?"),
                    m.At))
                .ToList());
    }

    /// <summary>The per-waiter list of a shift, read from the stored payments.</summary>
    public async Task<IReadOnlyList<WaiterCashDto>> Waiters(CashierShift shift, CancellationToken ct)
    {
        // Only cash payments that were not refunded count as money handed over.
        var brought = await db.Payments.AsNoTracking()
            .Where(p => p.ShiftId == shift.Id && p.Status != TicketStatus.Refunded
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
