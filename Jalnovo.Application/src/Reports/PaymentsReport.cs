/*
 * Builds the cashier and payments report for the selected work periods. Run first loads the
 * period's non-removed payments, then the cashier shifts, their drawer movements and the
 * still-open tickets. It then turns these in-memory lists into tables for shifts, waiters and open
 * bills, plus an M-Pesa table when the payment-type filter allows it. The cashier, waiter and
 * payment-type filters are applied partly in the database queries and partly on the loaded lists,
 * so each table narrows differently.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>Payments &amp; cash-ups — the cashiers' drawers: what was taken, by whom, how the shifts reconciled, and the pay-outs.</summary>
public sealed class PaymentsReport : ReportBase
{
    /// <summary>
    /// The filter list names the three filters Run reads: cashier, waiter and paymentType.
    /// </summary>
    public override ReportDefinition Definition { get; } = new(
        "payments", "Payments and cash-ups", "reports.all", ["cashier", "waiter", "paymentType"], true, true);

    /// <summary>
    /// Every query is bounded by the period's work-period ids. The tables are built only after all
    /// four result sets have been loaded into memory.
    /// </summary>
    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        // Each query uses these ids through Contains, which EF Core translates into an SQL IN
        // list.
        var ids = c.Period.PeriodIds;

        // ---- payments taken in the period, joined to their ticket for its number ----
        var payments = await c.Db.Payments.AsNoTracking()
            .Join(c.Db.Tickets.AsNoTracking(), p => p.TicketId, k => k.Id, (p, k) => new { p, k })
            .Where(x => ids.Contains(x.p.WorkPeriodId) && x.p.Status != PaymentStatus.Removed)
            .Select(x => new { x.p.Type, x.p.Amount, x.p.MpesaCode, x.p.TakenByUserId, x.p.BroughtByUserId, x.p.ShiftId, x.p.TakenAt, TicketId = x.k.Id, x.k.Number })
            .ToListAsync(ct);
        // The cashier and waiter filters run on the loaded list and narrow payments itself. That
        // list feeds both the shift columns and the M-Pesa table, so with a waiter filter the
        // shift cash figures count only that waiter's payments.
        if (f.CashierId is { } cashierFilter) payments = payments.Where(p => p.TakenByUserId == cashierFilter).ToList();
        if (f.WaiterId is { } waiterFilter) payments = payments.Where(p => p.BroughtByUserId == waiterFilter).ToList();
        // Only typed honours the payment-type filter, and only the per-waiter table reads it. The
        // shift table therefore still shows cash, M-Pesa and card whatever type is chosen.
        var typed = f.PaymentType is { } type ? payments.Where(p => p.Type == type).ToList() : payments;

        // ---- cashier shifts (open or closed) in the period ----
        var shifts = await c.Db.CashierShifts.AsNoTracking()
            .Where(s => ids.Contains(s.WorkPeriodId) && (f.CashierId == null || s.CashierUserId == f.CashierId))
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);

        // The shift ids are materialised so the movement query can filter on them with an IN list.
        // An empty period yields no movements.
        var shiftIds = shifts.Select(s => s.Id).ToList();
        var movements = await c.Db.DrawerMovements.AsNoTracking()
            .Where(m => shiftIds.Contains(m.ShiftId))
            .Select(m => new { m.ShiftId, m.Kind, m.Amount }).ToListAsync(ct);

        // Both helpers rescan the whole list on each call. Sum over no matches gives 0, so a shift
        // with no takings shows zeros rather than nulls.
        decimal ByType(Guid shift, PaymentType t) => payments.Where(p => p.ShiftId == shift && p.Type == t).Sum(p => p.Amount);
        decimal Moves(Guid shift, DrawerMovementKind k) => movements.Where(m => m.ShiftId == shift && m.Kind == k).Sum(m => m.Amount);

        // ---- open-bill floats, by waiter ----
        var openBills = await c.Db.Tickets.AsNoTracking()
            .Where(k => ids.Contains(k.WorkPeriodId) && k.Status == TicketStatus.Open &&
                        (f.WaiterId == null || k.OpenedByUserId == f.WaiterId))
            .Select(k => new
            {
                k.Id, k.Number, k.OpenedByUserId, k.OpenedAt, Table = k.Table != null ? k.Table.Name : k.CustomerName,
                Total = k.Lines.Where(l => l.Status != OrderLineStatus.Cancelled && l.Status != OrderLineStatus.Voided && l.VoidedAt == null).Sum(l => l.Gross - l.Discount)
            })
            .OrderBy(k => k.Number)
            .ToListAsync(ct);

        // ---- cashier-shift table ----
        var shiftRows = shifts.Select(s =>
        {
            var cash = ByType(s.Id, PaymentType.Cash);
            var drops = Moves(s.Id, DrawerMovementKind.Drop);
            var pays = Moves(s.Id, DrawerMovementKind.PayOut);
            // A stored Expected figure wins over the computed one. Otherwise expected drawer cash
            // is float plus cash taken minus drops and pay-outs, e.g. 2000 + 5000 − 3000 − 500 =
            // 3500. M-Pesa and card are left out because they never enter the drawer.
            var expected = s.Expected ?? (s.OpeningFloat + cash - drops - pays);
            // The cells must follow the column order of the shifts table below. Open shifts show
            // "Open" in the signed-off cell.
            return ReportRow.Of(c.UserName(s.CashierUserId) + " · " + c.TerminalName(s.TerminalId), s.OpenedAt, s.OpeningFloat,
                cash, ByType(s.Id, PaymentType.Mpesa), ByType(s.Id, PaymentType.Card), pays, drops,
                expected, s.Counted, s.Difference, s.IsOpen ? "Open" : c.UserName(s.SignedOffByUserId));
        }).ToList();

        // In the totals row, Expected and Counted stay null rather than summed. Difference sums
        // with missing values counted as 0.
        var shiftsTable = new ReportTable("Cashier shifts",
            new[]
            {
                new ReportColumn("shift", "Cashier · terminal"), new ReportColumn("opened", "Opened", ColumnType.DateTime),
                new ReportColumn("float", "Float", ColumnType.Money), new ReportColumn("cash", "Cash", ColumnType.Money),
                new ReportColumn("mpesa", "M-Pesa", ColumnType.Money), new ReportColumn("card", "Card", ColumnType.Money),
                new ReportColumn("payouts", "Pay-outs", ColumnType.Money), new ReportColumn("drops", "Drops", ColumnType.Money),
                new ReportColumn("expected", "Expected", ColumnType.Money), new ReportColumn("counted", "Counted", ColumnType.Money),
                new ReportColumn("difference", "Difference", ColumnType.Money), new ReportColumn("signed", "Signed off by", ColumnType.Text)
            },
            new[] { new ReportGroup(null, shiftRows) },
            Totals: ReportRow.Of("Total", null, shifts.Sum(s => s.OpeningFloat), shifts.Sum(s => ByType(s.Id, PaymentType.Cash)),
                shifts.Sum(s => ByType(s.Id, PaymentType.Mpesa)), shifts.Sum(s => ByType(s.Id, PaymentType.Card)),
                shifts.Sum(s => Moves(s.Id, DrawerMovementKind.PayOut)), shifts.Sum(s => Moves(s.Id, DrawerMovementKind.Drop)),
                null, null, shifts.Sum(s => s.Difference ?? 0), null));

        // ---- per-waiter ----
        var waiters = typed.Select(p => p.BroughtByUserId).Concat(openBills.Select(b => b.OpenedByUserId))
            .Distinct().OrderBy(w => c.UserName(w)).ToList();
        // The waiter list joins those who brought typed payments with those holding open bills,
        // de-duplicated and sorted by display name. "Brought in" sums every payment of the waiter
        // regardless of type. The open-bill counts ignore the payment-type filter.
        var perWaiter = new ReportTable("Per waiter",
            new[]
            {
                new ReportColumn("waiter", "Waiter"), new ReportColumn("cash", "Cash", ColumnType.Money), new ReportColumn("mpesa", "M-Pesa", ColumnType.Money),
                new ReportColumn("card", "Card", ColumnType.Money), new ReportColumn("total", "Brought in", ColumnType.Money),
                new ReportColumn("open", "Open bills", ColumnType.Integer), new ReportColumn("openTotal", "Open total", ColumnType.Money)
            },
            new[] { new ReportGroup(null, waiters.Select(w =>
                ReportRow.Of(c.UserName(w), typed.Where(p => p.BroughtByUserId == w && p.Type == PaymentType.Cash).Sum(p => p.Amount),
                    typed.Where(p => p.BroughtByUserId == w && p.Type == PaymentType.Mpesa).Sum(p => p.Amount),
                    typed.Where(p => p.BroughtByUserId == w && p.Type == PaymentType.Card).Sum(p => p.Amount),
                    typed.Where(p => p.BroughtByUserId == w).Sum(p => p.Amount),
                    openBills.Count(b => b.OpenedByUserId == w), openBills.Where(b => b.OpenedByUserId == w).Sum(b => b.Total))).ToList()) },
            Totals: ReportRow.Of("Total", typed.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
                typed.Where(p => p.Type == PaymentType.Mpesa).Sum(p => p.Amount),
                typed.Where(p => p.Type == PaymentType.Card).Sum(p => p.Amount),
                typed.Sum(p => p.Amount), openBills.Count, openBills.Sum(b => b.Total)));

        // Each row passes the ticket id alongside its cells. The table cell becomes an empty
        // string when the ticket has neither a table nor a customer name.
        var openTable = new ReportTable("Open bills",
            new[] { new ReportColumn("ticket", "Ticket", ColumnType.Ticket), new ReportColumn("table", "Table"), new ReportColumn("waiter", "Waiter"), new ReportColumn("opened", "Opened", ColumnType.DateTime), new ReportColumn("total", "Total", ColumnType.Money) },
            new[] { new ReportGroup(null, openBills.Select(b => new ReportRow(new object?[] { b.Number, b.Table ?? "", c.UserName(b.OpenedByUserId), b.OpenedAt, b.Total }, b.Id)).ToList()) });

        // Tables appear in the order they are added to this list.
        var tables = new List<ReportTable> { shiftsTable, perWaiter, openTable };

        // ---- M-Pesa codes received (every mpesa payment) ----
        // Grouped by whether a code was recorded for the payment.
        if (f.PaymentType is null or PaymentType.Mpesa)
        {
            // Using payments rather than typed gives the same rows here, since this block runs
            // only with no type filter or the M-Pesa filter.
            var mpesa = payments.Where(p => p.Type == PaymentType.Mpesa).OrderBy(p => p.TakenAt).ToList();
            var codes = mpesa
                .Select(p => new ReportRow(new object?[]
                {
                    p.MpesaCode ?? "No code", p.Amount, p.Number, c.UserName(p.TakenByUserId), c.UserName(p.BroughtByUserId), p.TakenAt
                }, p.TicketId)).ToList();
            // Rows are split on the "No code" placeholder written into the first cell just above.
            var withCode = codes.Where(r => (string?)r.Cells[0] != "No code").ToList();
            var without = codes.Where(r => (string?)r.Cells[0] == "No code").ToList();
            // The "With a code" group is always present, even when empty. Its last argument is the
            // group's amount total.
            var codeGroups = new List<ReportGroup>
            {
                new("With a code", withCode, null, null, null, mpesa.Where(p => p.MpesaCode != null).Sum(p => p.Amount))
            };
            // The "No code" group appears only when at least one M-Pesa payment lacks a code.
            if (without.Count > 0) codeGroups.Add(new ReportGroup("No code", without, null, null, null, mpesa.Where(p => p.MpesaCode == null).Sum(p => p.Amount)));
            tables.Add(new ReportTable("M-Pesa codes",
                new[]
                {
                    new ReportColumn("code", "Code"), new ReportColumn("amount", "Amount", ColumnType.Money),
                    new ReportColumn("ticket", "Ticket", ColumnType.Ticket), new ReportColumn("cashier", "Cashier"),
                    new ReportColumn("brought", "Brought by"), new ReportColumn("time", "Time", ColumnType.DateTime)
                },
                codeGroups,
                ReportRow.Of("Total", mpesa.Sum(p => p.Amount), null, null, null, null)));
        }

        // The table list is handed to the base class's Result together with the context.
        return await Result(c, tables, ct);
    }
}
