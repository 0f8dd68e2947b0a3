using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>A voided line as the sales reports count it: the line's adder and its ticket's opener, so
/// voids can be credited on the same terms as the sales.</summary>
public sealed record VoidRow(
    Guid Terminal, Guid AddedBy, Guid OpenedBy, decimal Amount, decimal Quantity, Guid? MenuItemId, string Name);

public static class VoidQueries
{
    /// <summary>The voids on the period's tickets; open tickets only when the sales include them.</summary>
    public static async Task<IReadOnlyList<VoidRow>> ForPeriod(ReportContext c, CancellationToken ct)
    {
        var periods = c.Period.PeriodIds;
        var includeOpen = c.IncludeOpen;
        return await (
            from v in c.Db.VoidLogs.AsNoTracking()
            join l in c.Db.OrderLines.AsNoTracking() on v.OrderLineId equals l.Id
            join k in c.Db.Tickets.AsNoTracking() on v.TicketId equals k.Id
            where periods.Contains(k.WorkPeriodId) && (includeOpen || k.Status != TicketStatus.Open)
            select new VoidRow(v.TerminalId, l.AddedByUserId, k.OpenedByUserId, v.Amount, v.Quantity,
                v.MenuItemId, v.ItemName))
            .ToListAsync(ct);
    }
}
