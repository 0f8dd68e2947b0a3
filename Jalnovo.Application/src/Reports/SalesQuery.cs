using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>Shared query primitives for the sales reports — keeps the same-period-only
/// filter and the refund-line filter consistent everywhere.</summary>
public static class SalesQuery
{
    // Posted sales in the supplied periods. Cancelled and voided lines don't count.
    public static IQueryable<SaleLine> Lines(
        IJalnovoDb db, IReadOnlyCollection<Guid> periodIds, bool includeOpen = false) =>
        from l in db.OrderLines.AsNoTracking()
        join k in db.Tickets.AsNoTracking() on l.TicketId equals k.Id
        where periodIds.Contains(k.WorkPeriodId)
              && (k.Status == TicketStatus.Settled
                  || (includeOpen && k.Status == TicketStatus.Open))
              && l.Status != OrderLineStatus.Cancelled
              && l.Status != OrderLineStatus.Voided
              && l.VoidedAt == null
        select new SaleLine
        {
            // LineId keeps each split piece as its own row. SaleLineId points every piece back to
            // its source line, which is what stock movements reference.
            LineId = l.Id,
            SaleLineId = l.SplitFromLineId ?? l.Id,
            TicketId = k.Id,
            TicketNumber = k.Number,
            TicketStatus = k.Status,
            WorkPeriodId = k.WorkPeriodId,
            MenuItemId = l.MenuItemId,
            Name = l.Name,
            Options = l.Options,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPrice,
            Gross = l.Gross,
            Discount = l.Discount,
            Net = l.Net,
            Vat = l.Vat,
            VatRate = l.VatRate,
            VatExempt = l.VatExempt,
            IsGift = l.IsGift,
            OriginalUnitPrice = l.OriginalUnitPrice,
            AddedByUserId = l.AddedByUserId,
            OpenedByUserId = k.OpenedByUserId,
            AddedTerminalId = l.AddedTerminalId,
            AddedAt = l.AddedAt,
            PrintRound = l.PrintRound,
        };

    /// <summary>Gross amount not reflected in item lines: the totals switch's own
    /// rounding stamp (header-level; baked into <c>Ticket.Total</c>, i.e. Tender and
    /// VAT — so excluded here, not double-counted).</summary>
    public static async Task<decimal> Rounding(
        IJalnovoDb db, IReadOnlyCollection<Guid> periodIds, CancellationToken ct)
    {
        // Only closed tickets count here, even when Lines is called with includeOpen. Open tickets
        // have no rounding total yet.
        return await db.Tickets.AsNoTracking()
            .Where(k => periodIds.Contains(k.WorkPeriodId) && k.Status == TicketStatus.Settled)
            .SumAsync(k => k.RoundingAmount, ct);
    }

    /// <summary>Per-line stock cost: the period's STOCK-OUT movements (the FEFO lot
    /// picks + any legacy zero-cost pick) against the sale lines they belong to.
    /// Capital-item lines move no stock → no rows → zero cost.</summary>
    public static async Task<Dictionary<Guid, decimal>> CostPerLine(
        IJalnovoDb db, IQueryable<SaleLine> lines, CancellationToken ct)
    {
        // Movements are matched on SaleLineId, so a split-off line uses the movements of the line
        // it came from. Each movement is scaled by this line's Quantity over the movement's
        // LineQuantity. Example: 4 moved at cost 2.50 for a LineQuantity of 4, split line quantity
        // 1, gives 2.50. Stock-out Quantity is negative, so it is negated to make a positive cost.
        // The LineQuantity > 0 filter guards the division.
        var rows = await lines
            .Join(db.StockMovements.AsNoTracking(),
                  l => (Guid?)l.SaleLineId, m => m.ReferenceId,
                  (l, m) => new { l, m })
            .Where(x => x.m.Kind == StockMovementKind.Sale
                        // Reversals (Reason=="refund" at-snapshot,
                        // "void" discard), reason=="write-off" (never sold) and
                        // manual adjustments (supplier returns) are out.
                        && x.m.ReferenceType == nameof(OrderLine)
                        && x.m.LineQuantity > 0m)
            .GroupBy(x => x.l.LineId,
                     x => new { x.l.Quantity, x.m.UnitCost, Moved = x.m.Quantity, x.m.LineQuantity })
            .Select(g => new
            {
                LineId = g.Key,
                Cost = g.Sum(x => -x.Moved * x.UnitCost * x.Quantity / x.LineQuantity!.Value),
            })
            .ToListAsync(ct);

        // Rounding happens once per line, after all of that line's movements are summed. The
        // per-movement shares stay unrounded, so split picks don't pile up rounding error.
        return rows.ToDictionary(r => r.LineId, r => MoneyMath.Round(r.Cost, 2));
    }
}
