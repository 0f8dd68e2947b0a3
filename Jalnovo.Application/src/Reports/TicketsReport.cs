namespace Jalnovo.Application.Reports;

using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

/// <summary>The tickets list — one row per ticket in the current period, with who opened it,
/// when, the total, the payments, the status and how often its receipt was printed and reprinted.
/// The totals row counts the money of open and settled tickets only.</summary>
public sealed class TicketsReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new(
        "tickets", "Tickets and receipts", "reports.all",
        new[] { "status", "user", "table", "amount", "flags", "includeOpen" });

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var ids = c.Period.PeriodIds;
        var q = c.Db.Tickets.AsNoTracking().Where(k => ids.Contains(k.WorkPeriodId));
        // Open tickets are left out unless the context asks for them, and a Status filter of Open
        // then returns nothing.
        if (!c.IncludeOpen) q = q.Where(k => k.Status != TicketStatus.Open);
        if (f.Status is { } s) q = q.Where(k => k.Status == s);
        if (f.UserId is { } u) q = q.Where(k => k.OpenedByUserId == u);
        if (f.TableId is { } t) q = q.Where(k => k.TableId == t);
        if (f.HasDiscount) q = q.Where(k => k.DiscountKind != null);
        if (f.HasVoids) q = q.Where(k => c.Db.VoidLogs.Any(v => v.TicketId == k.Id));
        if (f.HasReprints) q = q.Where(k => c.Db.PrintJobs.Any(j => j.TicketId == k.Id && j.IsReprint));

        // Lines that are voided, cancelled or carry a VoidedAt time are left out of both sums; the
        // null-able sum turns a ticket with no such lines into 0 instead of failing.
        var rows = await q.Select(k => new
        {
            k.Id, k.Number, k.ReceiptNumber,
            Table = k.Table == null ? k.CustomerName : k.Table.Name,   // a counter ticket has no table, so the customer's name shows
            k.OpenedByUserId, k.OpenedAt, k.SettledAt,
            k.Status,
            Total = k.Lines.Where(l => l.Status != OrderLineStatus.Voided && l.Status != OrderLineStatus.Cancelled && l.VoidedAt == null).Sum(l => (decimal?)(l.Gross - l.Discount)) ?? 0,
            Discount = k.Lines.Where(l => l.Status != OrderLineStatus.Voided && l.Status != OrderLineStatus.Cancelled && l.VoidedAt == null).Sum(l => (decimal?)l.Discount) ?? 0,
            Prints = c.Db.PrintJobs.Count(j => j.TicketId == k.Id && (j.Kind == PrintJobKind.Receipt || j.Kind == PrintJobKind.Bill) && !j.IsReprint),
            Reprints = c.Db.PrintJobs.Count(j => j.TicketId == k.Id && j.IsReprint),
        }).OrderBy(k => k.Number).ToListAsync(ct);

        // The amount filters run in memory because Total is computed in the projection; a ticket
        // with no counted lines has a Total of 0, so a MinAmount above 0 drops it.
        if (f.MinAmount is { } mn) rows = rows.Where(k => k.Total >= mn).ToList();
        if (f.MaxAmount is { } mx) rows = rows.Where(k => k.Total <= mx).ToList();

        // Payments are read once for all the periods and matched per ticket in memory; removed
        // payments never show, and Distinct keeps one entry per ticket and type.
        var payments = await c.Db.Payments.AsNoTracking()
            .Join(c.Db.Tickets.AsNoTracking(), p => p.TicketId, k => k.Id, (p, k) => new { p, k })
            .Where(x => ids.Contains(x.k.WorkPeriodId) && x.p.Status != PaymentStatus.Removed)
            .Select(x => new { x.p.TicketId, x.p.Type })
            .Distinct()
            .ToListAsync(ct);

        // The last argument marks voided (cancelled) tickets so those rows can be shown apart.
        var visible = rows.Select(k => new ReportRow(
            new object?[]
            {
                k.Number, k.ReceiptNumber, k.Table, c.UserName(k.OpenedByUserId), k.OpenedAt, k.SettledAt, k.Total, k.Discount,
                string.Join(", ", payments.Where(t => t.TicketId == k.Id).Select(t => t.Type).Distinct().OrderBy(t => t).Select(t => t == PaymentType.Mpesa ? "M-Pesa" : t.ToString())),
                k.Status.ToString(), k.Prints, k.Reprints,
            }, k.Id, k.Status is TicketStatus.Cancelled)).ToList();

        // Only open and settled tickets feed the money totals, so voided or refunded tickets still
        // list as rows but never add to Total or Discount; the print counts below still cover
        // every row.
        var counted = rows.Where(k => k.Status is TicketStatus.Open or TicketStatus.Settled).ToList();

        var cols = new[]
        {
            new ReportColumn("ticket", "Ticket", ColumnType.Ticket), new ReportColumn("receipt", "Receipt", ColumnType.Integer),
            new ReportColumn("table", "Table", ColumnType.Text), new ReportColumn("opened", "Opened by", ColumnType.Text),
            new ReportColumn("openedAt", "Opened", ColumnType.DateTime), new ReportColumn("settledAt", "Settled", ColumnType.DateTime),
            new ReportColumn("total", "Total", ColumnType.Money), new ReportColumn("discount", "Discount", ColumnType.Money),
            new ReportColumn("payments", "Paid by", ColumnType.Text), new ReportColumn("status", "Status", ColumnType.Text),
            new ReportColumn("prints", "Prints", ColumnType.Integer), new ReportColumn("reprints", "Reprints", ColumnType.Integer),
        };
        // One group without a heading holds every row.
        var groups = new[] { new ReportGroup(null, visible, null, null, null, null) };
        var totals = ReportRow.Of(
            $"{counted.Count} tickets", null, null, null, null, null,
            counted.Sum(k => k.Total), counted.Sum(k => k.Discount), null, null,
            rows.Sum(k => k.Prints), rows.Sum(k => k.Reprints));
        var summary = rows.GroupBy(k => k.Status).OrderBy(g => g.Key)
            .Select(g => $"{g.Key}: {g.Count()}").ToList();   // ticket count per status in the summary line
        // The status line is left out when no rows match, since the joined summary would be empty.
        var table = new ReportTable(null, cols, groups, totals, summary.Count > 0 ? new[] { string.Join(" · ", summary) } : null);

        return await Result(c, new[] { table }, ct, await OpenNote(c, ct), await SalesByUserReport.RoundingNote(c, ct));
    }
}
