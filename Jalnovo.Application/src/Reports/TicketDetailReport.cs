/*
 * Builds a read-only detail report for one ticket and can render it as a PDF. Execute checks the
 * reports.all permission and loads the ticket. It then loads each related record set: lines, price
 * changes, voids, gifts, discounts, print jobs, payments, approvals, stock movements, journal
 * entries and move or merge audit entries. It maps these into DTOs, resolving user and terminal
 * names from in-memory maps, and merges their dated events into one timeline sorted by time. Pdf
 * runs Execute, turns the result into header facts and tables, and passes them to ReportPdf.Build
 * with the business name and time zone.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Audit;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>The parts of one ticket: who, what, printed, paid, approved, moved, posted, and the
/// whole story in order. Read-only, and read by someone with reports.all.</summary>
public sealed class TicketDetailReport(IJalnovoDb db, ICurrentSession session, IPermissionService permissions)
{
    /// <summary>
    /// The permission check runs before the ticket lookup, so a caller without reports.all gets
    /// PermissionDeniedException even for an unknown id. An id that matches no ticket throws
    /// NotFoundException.
    /// </summary>
    public async Task<TicketReportDto> Execute(Guid id, CancellationToken ct)
    {
        await RequireReports(session, permissions, ct);

        var ticket = await db.Tickets.AsNoTracking()
            .Include(k => k.Table)
            .FirstOrDefaultAsync(k => k.Id == id, ct) ?? throw new NotFoundException("Ticket not found.");

        // Every user and terminal is loaded once into an id-to-name map, so the many name lookups
        // below are done in memory instead of by a query per row.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var terminals = await db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        // A null id gives "" from User and Terminal and null from UserOrNull. An id missing from
        // the map gives "?" from all three.
        string User(Guid? user) => user is { } u ? users.GetValueOrDefault(u, "?") : "";
        string? UserOrNull(Guid? user) => user is { } u ? users.GetValueOrDefault(u, "?") : null;
        string Terminal(Guid? terminal) => terminal is { } t ? terminals.GetValueOrDefault(t, "?") : "";

        // Lines are sorted by AddedAt, and both the line DTOs and the "Added" timeline events keep
        // that order.
        var lines = await db.OrderLines.AsNoTracking().Where(l => l.TicketId == id).OrderBy(l => l.AddedAt).ToListAsync(ct);

        // These are the tickets merged into this one. Their ids widen the journal lookup, and
        // their numbers appear in the header and in the merge timeline text.
        var mergedIn = await db.Tickets.AsNoTracking()
            .Where(k => k.MergedIntoTicketId == id)
            .Select(k => new { k.Id, k.Number })
            .ToListAsync(ct);

        // FirstAsync throws if the ticket's work period is missing, unlike the ticket lookup,
        // which throws NotFoundException.
        var period = await db.WorkPeriods.AsNoTracking().FirstAsync(p => p.Id == ticket.WorkPeriodId, ct);

        var lineIds = lines.Select(l => l.Id).ToList();
        // Only ticket-line changes are kept, and only those for this ticket's lines. They are sorted
        // by time so each line's list reads in order.
        var priceChanges = await db.PriceChangeLogs.AsNoTracking()
            .Where(p => p.Kind == PriceChangeKind.Ticket && p.OrderLineId != null && lineIds.Contains(p.OrderLineId.Value))
            .OrderBy(p => p.At).ToListAsync(ct);

        // Voids and gifts match on the ticket id or on any of this ticket's line ids. Discounts
        // match on the ticket id only.
        var voids = await db.VoidLogs.AsNoTracking().Where(v => v.TicketId == id || lineIds.Contains(v.OrderLineId)).ToListAsync(ct);
        var gifts = await db.GiftLogs.AsNoTracking().Where(g => g.TicketId == id || lineIds.Contains(g.OrderLineId)).ToListAsync(ct);
        var discounts = await db.DiscountLogs.AsNoTracking().Where(d => d.TicketId == id).ToListAsync(ct);

        // A line's amount is its Payable only when Counts is true, and 0 otherwise. Each line gets
        // its own price changes, already in time order because priceChanges was sorted.
        var lineDtos = lines.Select(l => new TicketLineDto(l.Id, l.Name, l.Options, l.Note, l.Quantity,
            l.UnitPrice, l.OriginalUnitPrice, l.Gross, l.Discount, l.Counts ? l.Payable : 0m, LineStatus(l), l.IsGift,
            User(l.AddedByUserId), Terminal(l.AddedTerminalId), l.AddedAt, l.PrintRound, l.PrintedAt,
            UserOrNull(l.VoidedByUserId), l.VoidedAt, l.VoidReason, UserOrNull(l.CancelledByUserId),
            l.CancelledAt, priceChanges.Where(p => p.OrderLineId == l.Id).Select(p => new LinePriceChangeDto(
                p.OldPrice, p.NewPrice, User(p.ChangedByUserId), UserOrNull(p.ApprovedByUserId), p.At, p.Reason)).ToList())).ToList();

        // The printer name is read inside the query through j.Printer. It lands in the anonymous
        // type as Name, which the code below uses as j.Name.
        var jobs = await db.PrintJobs.AsNoTracking().Where(j => j.TicketId == id).OrderBy(j => j.CreatedAt)
            .Select(j => new
            {
                j.Id,
                j.Kind,
                j.Label,
                j.Printer.Name,
                j.CreatedAt,
                j.SentAt,
                j.CreatedByUserId,
                j.Status,
                j.IsReprint,
                j.TextPreview,
                j.SlipClearedAt,
                j.LastError
            }).ToListAsync(ct);

        // A missing label falls back to the job kind. The printed text is kept only while
        // SlipClearedAt is null, and Pdf shows a null text as "(slip text no longer kept)".
        var prints = jobs.Select(j => new TicketPrintDto(j.Id, j.Kind.ToString(), j.Label ?? j.Kind.ToString(),
            j.Name, j.CreatedAt, j.SentAt, UserOrNull(j.CreatedByUserId), j.Status.ToString(), j.IsReprint,
            j.SlipClearedAt is null ? j.TextPreview : null, j.LastError)).ToList();

        var payments = await db.Payments.AsNoTracking().Where(p => p.TicketId == id).OrderBy(p => p.TakenAt).ToListAsync(ct);
        // Distinct shift ids from the payments are looked up once, and each shift becomes a
        // "cashier · terminal" label. A payment with no shift gets null.
        var shiftIds = payments.Where(p => p.ShiftId.HasValue).Select(p => p.ShiftId!.Value).Distinct().ToList();
        var shifts = await db.CashierShifts.AsNoTracking().Where(s => shiftIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => User(s.CashierUserId) + " · " + Terminal(s.TerminalId), ct);
        // M-Pesa payments show the type as "M-Pesa" and use MpesaCode as the reference. Every
        // other type uses CardReference.
        var paymentDtos = payments.Select(p => new TicketPaymentDto(p.Id,
            p.Type == PaymentType.Mpesa ? "M-Pesa" : p.Type.ToString(), p.Amount, p.Tendered, p.Change,
            p.Type == PaymentType.Mpesa ? p.MpesaCode : p.CardReference, User(p.TakenByUserId), User(p.BroughtByUserId),
            p.ShiftId.HasValue ? shifts.GetValueOrDefault(p.ShiftId.Value) : null, p.TakenAt, p.Status.ToString(),
            UserOrNull(p.RemovedByUserId), p.RemovedAt)).ToList();

        var approvals = await db.ApprovalRequests.AsNoTracking().Where(r => r.TicketId == id).OrderBy(r => r.RequestedAt).ToListAsync(ct);
        // PriceChange requests read "Price change". Other kinds use their enum name.
        var approvalDtos = approvals.Select(r => new TicketApprovalDto(r.Id,
            r.Kind == ApprovalKind.PriceChange ? "Price change" : r.Kind.ToString(), r.Summary, r.Amount, r.Reason,
            User(r.RequestedByUserId), r.RequestedAt, r.Status.ToString(), UserOrNull(r.DecidedByUserId), r.DecidedAt, r.DecisionNote)).ToList();

        // Each line's SaleLineId and its own id are both accepted as stock movement references,
        // and Distinct removes repeats.
        var saleIds = lines.Select(l => l.SaleLineId).Concat(lineIds).Distinct().ToList();
        // All stock items and locations are loaded into maps, so each movement resolves its item
        // and location without another query.
        var items = await db.StockItems.AsNoTracking().ToDictionaryAsync(i => i.Id, ct);
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        // ticketIds holds this ticket's id plus those of tickets merged into it, as strings
        // matching journal SourceId. lineSources holds line ids as strings for StockVoid entries.
        var ticketIds = mergedIn.Select(k => k.Id.ToString()).Append(id.ToString()).ToList();
        var lineSources = lineIds.Select(l => l.ToString()).ToList();
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == "OrderLine" && m.ReferenceId != null && saleIds.Contains(m.ReferenceId.Value))
            .OrderBy(m => m.At).ToListAsync(ct);
        var movementDtos = movements.Select(m =>
        {
            // An unknown item gives "?" as the name and the raw quantity in invariant culture. The
            // value is quantity times unit cost rounded to 2 places, for example 3 × 45.5 =
            // 136.50.
            var item = items.TryGetValue(m.StockItemId, out var found) ? found : null;
            var location = locations.GetValueOrDefault(m.LocationId, "?");
            // VoidReturn reads "Void returned". Other kinds use their enum name.
            var kind = m.Kind == StockMovementKind.VoidReturn ? "Void returned" : m.Kind.ToString();
            return new TicketMovementDto(item?.Name ?? "?", location, kind, m.Quantity,
                item?.Describe(m.Quantity) ?? m.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m.UnitCost, MoneyMath.Round(m.Quantity * m.UnitCost, 2), m.At);
        }).ToList();

        // The query takes Sale entries whose SourceId is one of ticketIds and StockVoid entries
        // whose SourceId is a line id. It also takes every StockSale entry for the ticket's work
        // period, because those are narrowed in memory below.
        var entries = await db.JournalEntries.AsNoTracking()
            .Include(e => e.Lines).ThenInclude(l => l.Account)
            .Where(e => (e.SourceType == "Sale" && ticketIds.Contains(e.SourceId))
                     || (e.SourceType == "StockSale" && e.WorkPeriodId == ticket.WorkPeriodId)
                     || (e.SourceType == "StockVoid" && lineSources.Contains(e.SourceId)))
            .ToListAsync(ct);
        // A StockSale entry is kept only when its SourceId starts with one of ticketIds followed
        // by ":", compared ordinally. Entries belonging to other tickets in the same period are
        // dropped.
        var entryDtos = entries.Where(e => e.SourceType != "StockSale"
            || ticketIds.Any(t => e.SourceId.StartsWith(t + ":", StringComparison.Ordinal))).OrderBy(e => e.CreatedAt)
            .Select(e => new TicketJournalEntryDto(e.Id, e.BusinessDate, e.CreatedAt, e.Memo,
                e.Lines.Select(l => new TicketJournalLineDto(l.Account.Code, l.Account.Name, l.Debit, l.Credit)).ToList()))
            .ToList();

        // Only "ticket.moved" and "ticket.merged" audit actions recorded against this ticket id
        // are read.
        var auditEntries = await db.AuditEntries.AsNoTracking()
            .Where(a => a.EntityId == id.ToString() && (a.Action == "ticket.moved" || a.Action == "ticket.merged")).ToListAsync(ct);

        // Events are added source by source in any time order, and the list is sorted once at
        // return.
        var timeline = new List<TimelineEventDto>();
        timeline.Add(new TimelineEventDto(ticket.OpenedAt, "Opened", "Opened on " + Terminal(ticket.TerminalId), User(ticket.OpenedByUserId), null));
        // Only lines not split from another line get an "Added" event. Its quantity adds the
        // quantities of lines split directly from it, so a line of 2 with one split line of 1
        // shows "3 × Name". Lines split from a split line are not counted.
        timeline.AddRange(lines.Where(l => l.SplitFromLineId is null).Select(l => new TimelineEventDto(l.AddedAt, "Added",
            Qty(l.Quantity + lines.Where(p => p.SplitFromLineId == l.Id).Sum(p => p.Quantity))
            + " × " + l.Name + (l.Options is null ? "" : " (" + l.Options + ")"), User(l.AddedByUserId), l.Id.ToString())));
        // A cancelled line gets a second event at its CancelledAt, in addition to its "Added"
        // event.
        timeline.AddRange(lines.Where(l => l.CancelledAt is not null).Select(l => new TimelineEventDto(l.CancelledAt!.Value,
            "Cancelled", Qty(l.Quantity) + " × " + l.Name + " taken off before printing", User(l.CancelledByUserId), l.Id.ToString())));
        // The void text carries the amount, the reason and whether the item was poured. "Who"
        // names both the requester and the approver.
        timeline.AddRange(voids.Select(v => new TimelineEventDto(v.At, "Void", $"{Qty(v.Quantity)} × {v.ItemName} voided, KSh {ReportFormat.Money(v.Amount)} · {v.Reason}{(v.WasPoured ? " · poured" : " · not poured")}", User(v.RequestedByUserId) + ", approved by " + User(v.ApprovedByUserId), v.OrderLineId.ToString())));
        timeline.AddRange(gifts.Select(g => new TimelineEventDto(g.At, "Gift", $"{Qty(g.Quantity)} × {g.ItemName} given free (KSh {ReportFormat.Money(g.Amount)}) · {g.Reason}", User(g.RequestedByUserId) + ", approved by " + User(g.ApprovedByUserId), g.OrderLineId.ToString())));
        // A discount log with a null Kind is shown as "Discount removed". A Percent value is shown
        // with up to two decimals, so 12.5 gives "12.5%", and any other kind is a KSh amount. The
        // applied amount follows in parentheses.
        timeline.AddRange(discounts.Select(d => new TimelineEventDto(d.At, "Discount", d.Kind is { } kind ? $"Discount {(kind == DiscountKind.Percent ? $"{d.Value:0.##}%" : "KSh " + ReportFormat.Money(d.Value))} (KSh {ReportFormat.Money(d.Amount)}){(d.Reason is null ? "" : " · " + d.Reason)}" : "Discount removed", User(d.RequestedByUserId) + ", approved by " + User(d.ApprovedByUserId), null)));
        // The line name is looked up among this ticket's lines and is empty if none matches. A
        // null old or new price prints as 0. The approver is named only when one is set and
        // differs from the person who made the change.
        timeline.AddRange(priceChanges.Select(p => new TimelineEventDto(p.At, "Price change", $"{lines.FirstOrDefault(l => l.Id == p.OrderLineId)?.Name}: KSh {ReportFormat.Money(p.OldPrice.GetValueOrDefault())} to KSh {ReportFormat.Money(p.NewPrice.GetValueOrDefault())}", p.ApprovedByUserId is { } approver && approver != p.ChangedByUserId ? User(p.ChangedByUserId) + ", approved by " + User(approver) : User(p.ChangedByUserId), p.OrderLineId?.ToString())));
        // Each print job gives one event at its creation time, showing the status it has when the
        // report is built.
        timeline.AddRange(jobs.Select(j => new TimelineEventDto(j.CreatedAt, "Print", $"{j.Label ?? j.Kind.ToString()} on {j.Name} · {j.Status}", UserOrNull(j.CreatedByUserId), j.Id.ToString())));
        // Each approval gives a request event, and decided approvals get a second event at
        // DecidedAt.
        timeline.AddRange(approvals.Select(r => new TimelineEventDto(r.RequestedAt, "Request", "Asked: " + r.Summary, User(r.RequestedByUserId), r.Id.ToString())));
        timeline.AddRange(approvals.Where(r => r.DecidedAt is not null).Select(r => new TimelineEventDto(r.DecidedAt!.Value, "Request", $"{r.Status}: {r.Summary}{(r.DecisionNote is null ? "" : " · " + r.DecisionNote)}", UserOrNull(r.DecidedByUserId), r.Id.ToString())));
        // The M-Pesa code is appended only when present. A removed payment gets a second event at
        // RemovedAt.
        timeline.AddRange(payments.Select(p => new TimelineEventDto(p.TakenAt, "Payment", (p.Type == PaymentType.Mpesa ? "M-Pesa" : p.Type.ToString()) + " KSh " + ReportFormat.Money(p.Amount) + (p.MpesaCode is null ? "" : " · " + p.MpesaCode), User(p.TakenByUserId), p.Id.ToString())));
        timeline.AddRange(payments.Where(p => p.RemovedAt is not null).Select(p => new TimelineEventDto(p.RemovedAt!.Value, "Payment", "Removed " + (p.Type == PaymentType.Mpesa ? "M-Pesa" : p.Type.ToString()) + " KSh " + ReportFormat.Money(p.Amount), UserOrNull(p.RemovedByUserId), p.Id.ToString())));
        // A merge event lists the numbers of all tickets merged into this one, not only the one
        // that audit entry concerns.
        timeline.AddRange(auditEntries.Select(a => new TimelineEventDto(a.At, a.Action == "ticket.moved" ? "Moved" : "Merged", a.Action == "ticket.moved" ? "Moved to another table" : "Tickets merged in: " + string.Join(", ", mergedIn.Select(k => "#" + k.Number)), User(a.UserId), null)));

        // A "Settled" event is added only when SettledAt is set.
        if (ticket.SettledAt is { } settled)
        {
            timeline.Add(new TimelineEventDto(settled, "Settled", $"Settled on {Terminal(ticket.SettledTerminalId)}, receipt {ticket.ReceiptNumber}", User(ticket.SettledByUserId), null));
        }

        // A ticket merged into another gets an event at its LastActivityAt. The other ticket's
        // number needs one more query.
        if (ticket.MergedIntoTicketId is { } into)
        {
            timeline.Add(new TimelineEventDto(ticket.LastActivityAt, "Merged",
                $"Merged into #{await db.Tickets.AsNoTracking().Where(k => k.Id == into).Select(k => k.Number).FirstOrDefaultAsync(ct)}", null, null));
        }

        // Header totals sum Payable and Discount over counting lines only, matching the per-line
        // amount rule above.
        var active = lines.Where(l => l.Counts).ToList();

        // The table name is used when present, otherwise the customer name. The merged-into number
        // is queried as long?, so a missing target ticket gives null.
        var ticketDto = new TicketHeaderDto(ticket.Id, ticket.Number, ticket.ReceiptNumber,
            ticket.Table?.Name ?? ticket.CustomerName, ticket.Status.ToString(), User(ticket.OpenedByUserId), ticket.OpenedAt,
            Terminal(ticket.TerminalId), UserOrNull(ticket.SettledByUserId), ticket.SettledAt,
            ticket.SettledTerminalId is { } settledTerminal ? Terminal(settledTerminal) : null, period.BusinessDate, period.OpenedAt, active.Sum(l => l.Payable),
            active.Sum(l => l.Discount), TicketPrints.DiscountLabel(ticket), ticket.RoundingAmount,
            ticket.MergedIntoTicketId is { } intoId
                ? await db.Tickets.AsNoTracking().Where(k => k.Id == intoId).Select(k => (long?)k.Number).FirstOrDefaultAsync(ct) : null,
            ticket.MergedIntoTicketId, mergedIn.Select(k => k.Number).ToList(), ticket.Note);

        // OrderBy is a stable sort, so events with equal times keep the order they were added in,
        // for example "Opened" before "Added".
        return new TicketReportDto(ticketDto, lineDtos, prints, paymentDtos, approvalDtos, movementDtos, entryDtos,
            timeline.OrderBy(e => e.At).ToList());
    }

    /// <summary>
    /// Goes through Execute, so the same reports.all check and NotFoundException apply to the PDF.
    /// </summary>
    public async Task<ReportFile> Pdf(Guid id, CancellationToken ct)
    {
        var report = await Execute(id, ct);
        var settings = await SettingsRegistry.Load(db, ct);
        var business = settings.String("business.name");
        var businessZone = await BusinessDates.Zone(db, ct);

        var ticket = report.Ticket;
        var facts = new List<string>();
        // Three header fact lines are built, and a ticket without a table shows "-".
        facts.Add($"{ticket.Status} · table {ticket.Table ?? "-"} · opened by {ticket.OpenedBy} on {ticket.OpenedOn}");
        facts.Add(ticket.SettledAt is null ? "Not settled" : $"Settled by {ticket.SettledBy} on {ticket.SettledOn} · receipt {ticket.ReceiptNumber}");
        facts.Add($"Total KSh {ReportFormat.Money(ticket.Total)} · discount KSh {ReportFormat.Money(ticket.Discount)} · rounding KSh {ReportFormat.Money(ticket.Rounding)}");

        // Lines, Prints, Payments and Timeline are always present in that order. A line's status
        // has its void reason appended when one exists.
        var tables = new List<ReportTable>
        {
            Single("Lines", new[]
            {
                new ReportColumn("time", "Added", ColumnType.DateTime), new ReportColumn("item", "Item", ColumnType.Text),
                new ReportColumn("qty", "Qty", ColumnType.Quantity), new ReportColumn("amount", "Amount", ColumnType.Money),
                new ReportColumn("status", "Status", ColumnType.Text), new ReportColumn("by", "Added by", ColumnType.Text),
                new ReportColumn("terminal", "Terminal", ColumnType.Text), new ReportColumn("round", "Round", ColumnType.Integer)
            }, report.Lines.Select(l => ReportRow.Of(l.AddedAt, l.Name + (l.Options is null ? "" : " (" + l.Options + ")"),
                l.Quantity, l.Amount, l.Status + (l.VoidReason is null ? "" : ": " + l.VoidReason), l.AddedBy, l.Terminal,
                l.PrintRound))),
            Single("Prints", new[]
            {
                new ReportColumn("time", "Time", ColumnType.DateTime), new ReportColumn("label", "Slip", ColumnType.Text),
                new ReportColumn("printer", "Printer", ColumnType.Text), new ReportColumn("by", "By", ColumnType.Text),
                new ReportColumn("status", "Status", ColumnType.Text), new ReportColumn("text", "What it printed", ColumnType.Text)
            }, report.Prints.Select(p => ReportRow.Of(p.At, p.Label, p.Printer, p.By, p.Status, p.Text ?? "(slip text no longer kept)"))),
            Single("Payments", new[]
            {
                new ReportColumn("time", "Time", ColumnType.DateTime), new ReportColumn("type", "Type", ColumnType.Text),
                new ReportColumn("amount", "Amount", ColumnType.Money), new ReportColumn("ref", "Code", ColumnType.Text),
                new ReportColumn("taken", "Taken by", ColumnType.Text), new ReportColumn("brought", "Brought by", ColumnType.Text),
                new ReportColumn("status", "Status", ColumnType.Text)
            }, report.Payments.Select(p => ReportRow.Of(p.At, p.Type, p.Amount, p.Reference, p.TakenBy, p.BroughtBy, p.Status))),
            Single("Timeline", new[]
            {
                new ReportColumn("time", "Time", ColumnType.DateTime), new ReportColumn("kind", "What", ColumnType.Text),
                new ReportColumn("text", "Detail", ColumnType.Text), new ReportColumn("by", "Who", ColumnType.Text)
            }, report.Timeline.Select(e => ReportRow.Of(e.At, e.Kind, e.Text, e.By)))
        };
        // The Requests table is added only when approvals exist. Index 3 places it between
        // Payments and Timeline.
        if (report.Approvals.Count > 0)
        {
            tables.Insert(3, Single("Requests", new[]
            {
                new ReportColumn("time", "Asked", ColumnType.DateTime), new ReportColumn("summary", "What", ColumnType.Text),
                new ReportColumn("by", "Asked by", ColumnType.Text), new ReportColumn("status", "Status", ColumnType.Text),
                new ReportColumn("decided", "Decided by", ColumnType.Text)
            }, report.Approvals.Select(a => ReportRow.Of(a.RequestedAt, a.Summary, a.RequestedBy, a.Status, a.DecidedBy))));
        }

        // The subtitle is the business date as weekday, day, short month and year in invariant
        // culture, or empty when there is no date. The generated time is the current UTC time.
        var result = new ReportResult("ticket", $"Ticket #{ticket.Number}",
            ticket.BusinessDate?.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "", facts, DateTimeOffset.UtcNow,
            tables, Array.Empty<string>());
        // The PDF is returned with the application/pdf content type under the name
        // ticket-<number>.pdf.
        var file = ReportPdf.Build(result, business, businessZone);
        return new ReportFile(file, "application/pdf", $"ticket-{ticket.Number}.pdf");
    }

    /// <summary>
    /// The order of the cases decides the result. Cancelled is checked first, then voided, then
    /// gift, and only then New, so a voided New line reads "Voided". Every other status reads
    /// "Printed".
    /// </summary>
    public static string LineStatus(OrderLine l) => l.Status switch
    {
        OrderLineStatus.Cancelled => "Cancelled",
        _ when l.IsVoided => "Voided",
        _ when l.IsGift => "Gift",
        OrderLineStatus.New => "New",
        _ => "Printed"
    };

    /// <summary>
    /// Formats with up to three decimals, no trailing zeros and invariant culture, so 2 gives "2"
    /// and 0.25 gives "0.25".
    /// </summary>
    private static string Qty(decimal quantity) => quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any permission result other than Allowed throws PermissionDeniedException naming
    /// reports.all.
    /// </summary>
    public static async Task RequireReports(ICurrentSession session, IPermissionService permissions, CancellationToken ct)
    {
        if (await permissions.Check(session.RequireUser(), "reports.all", ct) != PermissionValue.Allowed)
        {
            throw new PermissionDeniedException("reports.all");
        }
    }

    /// <summary>
    /// Puts all rows in one untitled group, copying them to a list when the table is built.
    /// </summary>
    internal static ReportTable Single(string title, IReadOnlyList<ReportColumn> columns,
        IEnumerable<ReportRow> rows) => new(title, columns, new[] { new ReportGroup(null, rows.ToList()) }, null, null);
}
