using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Money;
using Jalnovo.Application.Reports;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Day;

/// <summary>
/// Builds the "how did this day go" snapshot for a work period. Pure read side —
/// it computes totals live from tickets and payments and changes no state, so
/// recalculating it at any time is safe.
/// </summary>
public sealed class DaySummaries
{
    private readonly IJalnovoDb _db;
    public DaySummaries(IJalnovoDb db) => _db = db;

    /// <summary>
    /// A missing cashier or terminal name shows as "?", and a shift without a recorded difference
    /// counts as 0.
    /// </summary>
    public async Task<DaySummaryDto> For(Guid workPeriodId, CancellationToken ct)
    {
        // SalesQuery and Rounding take a set of periods, so the single id is wrapped in an array.
        Guid[] periodIds = [workPeriodId];

        var lines = await SalesQuery.Lines(_db, periodIds, false)
            .Select(l => new { l.Gross, l.Discount, l.Net, l.Vat, l.VatRate, l.VatExempt, l.IsGift, l.Quantity, l.UnitPrice })
            .ToListAsync(ct);

        int ticketCount = await _db.Tickets.AsNoTracking()
            .CountAsync(k => k.WorkPeriodId == workPeriodId && k.Status == TicketStatus.Settled, ct);

        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.WorkPeriodId == workPeriodId && p.Status == PaymentStatus.Final)
            .Select(p => new { p.Type, p.Amount })
            .ToListAsync(ct);

        // Left as an IQueryable so the id list is composed into the void query as a subquery
        // instead of being loaded first; it covers every ticket in the period, not just paid ones.
        IQueryable<Guid> allIds = _db.Tickets.AsNoTracking()
            .Where(k => k.WorkPeriodId == workPeriodId)
            .Select(k => k.Id);

        var voids = await _db.VoidLogs.AsNoTracking()
            .Where(v => allIds.Contains(v.TicketId))
            .Select(v => v.Amount)
            .ToListAsync(ct);

        // Gift value is quantity times unit price, since a gifted line's gross may be zero; three
        // items at 4.50 count as 13.50.
        var gifts = lines.Where(l => l.IsGift).Select(l => l.Quantity * l.UnitPrice).ToList();
        decimal rounding = await SalesQuery.Rounding(_db, periodIds, ct);

        // Drawer work. A cashier can legitimately have several sessions and a
        // terminal can host several, so the difference is listed per shift —
        // summing it would net an over-ring against a stolen blind drop.
        var shifts = await _db.CashierShifts.AsNoTracking()
            .Where(s => s.WorkPeriodId == workPeriodId && s.Status == ShiftStatus.Closed)
            .Select(s => new
            {
                Cashier    = _db.Users.Where(u => u.Id == s.CashierUserId).Select(u => u.Name).FirstOrDefault(),
                Terminal   = _db.Terminals.Where(t => t.Id == s.TerminalId).Select(t => t.Name).FirstOrDefault(),
                Difference = s.Difference,
                OpenedAt   = s.OpenedAt
            })
            .ToListAsync(ct);

        var moves = await _db.DrawerMovements.AsNoTracking()
            .Where(m => m.WorkPeriodId == workPeriodId && m.Kind == DrawerMovementKind.PayOut)
            .Select(m => m.Amount)
            .ToListAsync(ct);

        // Exempt and zero-rated lines share rate 0 but stay in separate rows because the exemption
        // flag is part of the key; higher rates are listed first.
        var rates = lines
            .GroupBy(l => new { l.VatRate, l.VatExempt })
            .OrderByDescending(g => g.Key.VatRate).ThenBy(g => g.Key.VatExempt)
            .Select(g => new VatRateDto(
                g.Key.VatExempt ? "VAT exempt" : $"VAT {g.Key.VatRate:0.##}%",
                g.Sum(l => l.Net), g.Sum(l => l.Vat)))
            .ToList();

        // Payment types appear in enum order, each with its count and total of posted payments
        // only.
        var payTotals = payments.GroupBy(p => p.Type).OrderBy(g => g.Key)
            .Select(g => new PaymentTotalDto(g.Key == PaymentType.Mpesa ? "M-Pesa" : g.Key.ToString(), g.Count(), g.Sum(p => p.Amount))).ToList();

        DailySummaryDto? breakdown = null;
        // The money breakdown is only built when the period resolves to a business date; otherwise
        // it stays null and the rest of the summary is still returned. The books hold no training
        // entries, so a training day has none.
        if (!_db.TrainingMode && await BusinessDates.OfPeriod(_db, workPeriodId, ct) is { } date)
            breakdown = await Summaries.For(_db, date, false, ct);

        return new DaySummaryDto(
            ticketCount,
            lines.Sum(l => l.Gross),
            lines.Sum(l => l.Discount),
            gifts.Sum(),
            voids.Sum(),
            lines.Sum(l => l.Net),
            lines.Sum(l => l.Vat),
            rates,
            payTotals,
            payments.Sum(p => p.Amount),
            rounding,
            shifts.OrderBy(s => s.OpenedAt)
                .Select(s => new ShiftDifferenceDto(s.Cashier ?? "?", s.Terminal ?? "?", s.Difference ?? 0))
                .ToList(),
            moves.Sum(),
            breakdown);
    }
}
