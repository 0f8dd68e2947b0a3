using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Day;
using Jalnovo.Application.Reports;
using Jalnovo.Domain.Service;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;

namespace Jalnovo.Application.Cash;

/// <summary>
/// What the caller brought in today — their own sales, found the only way that
/// is honest: the sale was rung in by that login AND taken on the same shift.
/// A sale from before they rang out, or after they logged back in, is not today's.
/// </summary>
public sealed class GetMySales(IJalnovoDb db, ICurrentSession session, IPermissionService permissions)
{
    private readonly IJalnovoDb _db = db;

    private readonly ICurrentSession _session = session;

    private readonly IPermissionService _permissions = permissions;

    public async global::System.Threading.Tasks.Task<MySalesDto> Execute(global::System.Threading.CancellationToken ct)
    {
        var me = _session.RequireUser();
        // The check runs before any data is read; For skips it, so its callers must do their own
        // permission check.
        await _permissions.Require(me, "reports.own", null, ct);
        return await For(me.UserId, me.Name, ct);
    }

    public async Task<MySalesDto> For(Guid userId, string name, CancellationToken ct)
    {
        // Open bills are not limited to this shift: any open ticket they opened is listed, even
        // one from an earlier shift.
        var day = await WorkPeriods.Current(_db, ct);

        // The orders they have taken that are still open.
        var openBills = (await _db.Tickets
            .AsNoTracking()
            .Include(k => k.Table)
            .Include(k => k.Lines)
            .Where(k => k.Status == TicketStatus.Open
                     && k.OpenedByUserId == userId)
            .ToListAsync(ct))
            .OrderBy(k => k.Number)
            .Select(k => new MyOpenBillDto(k.Id, k.Number, TicketPrints.Where(k), k.Total))
            .ToList();

        // With no open shift there are no sales or payments to report, but their open bills are
        // still returned.
        if (day is null)
            return new MySalesDto(name, null, 0, 0, 0, 0, 0, openBills, []);

        // Their own sales: rung in by them, on this shift, and not deleted.
        var lines = await _db.OrderLines
            .AsNoTracking()
            .Where(l => l.AddedByUserId == userId
                     && l.Status != OrderLineStatus.Cancelled
                     && _db.Tickets.Any(k => k.Id == l.TicketId && k.WorkPeriodId == day.Id))
            .Select(l => new
            {
                l.TicketId,
                Number = _db.Tickets.Where(k => k.Id == l.TicketId).Select(k => k.Number).First(),
                l.AddedAt,
                l.Name,
                l.Options,
                l.Quantity,
                l.Gross,
                l.Discount,
                l.Status,
                l.VoidedAt,
                l.IsGift
            })
            .ToListAsync(ct);

        var taken = lines
            .Select(l =>
            {
                // A line counts as voided if either its status says so or a void time is set;
                // voided lines show their full gross with no discount taken off.
                var voided = l.Status == OrderLineStatus.Voided || l.VoidedAt is not null;
                return new MySalesLineDto(
                    l.TicketId, l.Number, l.AddedAt,
                    l.Name, l.Options, l.Quantity,
                    voided ? l.Gross : l.Gross - l.Discount,
                    voided, l.IsGift);
            })
            .OrderByDescending(l => l.At)
            .ThenByDescending(l => l.TicketNumber)
            .ToList();

        // The total comes from SalesQuery.Lines, not from the lines shown above, so voided lines
        // listed in the feed never add to the sales figure.
        var lineAmounts = await SalesQuery.Lines(_db, [day.Id], true)
            .Where(l => l.AddedByUserId == userId)
            .Select(l => new { l.TicketId, Amount = l.Gross - l.Discount })
            .ToListAsync(ct);

        // The payments they brought in on this shift.
        var paymentsRaw = await _db.Payments
            .AsNoTracking()
            .Where(p => p.BroughtByUserId == userId
                     && p.WorkPeriodId == day.Id
                     && p.Status != PaymentStatus.Removed)
            .Select(p => new { p.Type, p.Amount })
            .ToListAsync(ct);

        return new MySalesDto(
            name,
            day.OpenedAt,
            lineAmounts.Sum(l => l.Amount),
            taken.Select(l => l.TicketId).Distinct().Count(),
            paymentsRaw.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
            paymentsRaw.Where(p => p.Type == PaymentType.Mpesa).Sum(p => p.Amount),
            paymentsRaw.Where(p => p.Type == PaymentType.Card).Sum(p => p.Amount),
            openBills,
            taken);
    }
}
