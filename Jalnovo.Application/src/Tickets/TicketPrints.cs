using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Every slip the till or a waiter's phone can ask for, in one place so the till itself and
/// the API behind it cannot drift apart (page 66).
/// </summary>
public sealed class TicketPrints(
    IJalnovoDb db,
    PrintQueue queue,
    ILogoProvider logos,
    IAuditLog audit,
    TimeProvider clock,
    BusinessClock businessClock)
{
    /// <summary>
    /// A reprinted bill must already include what the kitchen has since been asked for — the
    /// customer wants one figure (page 228). Shared by the table's and the waiter's endpoint.
    /// </summary>
    public static void EnsureNothingNew(Ticket ticket)
    {
        if (ticket.Lines.Any(l => l.Status == OrderLineStatus.New))
        {
            throw new ConflictException("Print the new items first: they haven't gone to the bar yet.", "new_items_first");
        }
    }

    public async Task<PrintJob?> Reprint(Ticket ticket, Guid terminalId, Guid? approvedBy, CancellationToken ct)
    {
        EnsureNothingNew(ticket);
        // Voided or otherwise non-counting lines alone leave nothing to bill, so the bill number
        // is not used up on an empty bill.
        if (!ticket.Lines.Any(l => l.Counts))
        {
            throw new DomainException("There is nothing on this ticket to bill.");
        }

        var terminal = await TerminalWithPrinters(terminalId, ct);
        var printer = Usable(terminal.ReceiptPrinter, terminal.Name, "receipt");

        var when = clock.GetUtcNow();
        // The number is raised and stamped before the slip is built, so the reprint carries the
        // new number. Every reprint therefore uses up a bill number of its own, and the change is
        // left on the tracked ticket for the caller to save.
        ticket.BillNumber += 1;
        ticket.BillPrintedAt = when;

        var job = await Bill(ticket, terminal, printer, reprint: true, corrected: false, when, ct);

        // The audit record carries the bill number after the increment, so it matches the number
        // printed.
        audit.Write(new AuditRecord(
            "ticket.bill_reprinted", nameof(Ticket), ticket.Id.ToString(),
            null, new { ticket.Number, BillNumber = ticket.BillNumber, ticket.Total, JobId = job.Id },
            approvedBy, null, null));

        return job;
    }

    /// <summary>
    /// After a bill has gone out, a correction must come with a corrected one — without it the
    /// guest holds a bill that does not match what is to be collected (page 127).
    ///
    /// It carries the next bill number, so no two bills from the till ever share a number and
    /// every one of them is accounted for.
    /// </summary>
    public async Task<PrintJob?> CorrectedBillIfBilled(Ticket ticket, Guid terminalId, CancellationToken ct)
    {
        // A bill number of zero means no bill has gone out yet, so there is nothing to correct.
        if (ticket.BillNumber == 0)
        {
            return null;
        }

        var terminal = await TerminalWithPrinters(terminalId, ct);
        // A missing or switched-off receipt printer skips the corrected bill without an error,
        // unlike a reprint, which refuses through Usable.
        if (terminal.ReceiptPrinter is not { Active: true } printer)
        {
            return null;
        }

        var when = clock.GetUtcNow();
        // As with a reprint, the number is raised before building, so the corrected bill never
        // repeats the number of the one it replaces.
        ticket.BillNumber += 1;
        ticket.BillPrintedAt = when;

        return await Bill(ticket, terminal, printer, reprint: false, corrected: true, when, ct);
    }

    public async Task<PrintJob?> VoidSlip(Ticket ticket, OrderLine voided, Guid terminalId, string reason, string requestedBy, string? approvedBy, CancellationToken ct)
    {
        var terminal = await TerminalWithPrinters(terminalId, ct);

        // The dispense printer of whoever made this, not the one of the terminal it happens on
        // (page 66) — on a waiter's phone those are not the same place. Every row that was
        // dispensed names its own printer; only one made on a till before the column existed
        // cannot, and falls back there.
        var printer = voided.DispensePrinterId is { } made
            ? await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == made, ct)
            : terminal.DispensePrinter;
        if (printer is not { Active: true })
        {
            return null;
        }

        // Header order: the printer's own dispense header, then the header or name of the first
        // terminal that uses this printer for dispensing, then the printer's name.
        var header = printer.DispenseHeader
                     ?? await db.Terminals.AsNoTracking().Where(t => t.DispensePrinterId == printer.Id)
                         .Select(t => t.DispenseHeader ?? t.Name)
                         .FirstOrDefaultAsync(ct)
                     ?? printer.Name;

        var slip = new VoidSlip(
            header,
            Where(ticket),
            ticket.Number,
            BusinessClock.ToLocal(clock.GetUtcNow(), await businessClock.Zone(ct)),
            new[] { ToSlipLine(voided) },
            reason,
            requestedBy,
            approvedBy);

        return queue.Enqueue(
            printer,
            PrintJobKind.Void,
            Slips.Void(slip, SlipStyle.For(printer, null, "KES") with { VatAmounts = true }),
            ticket.Id,
            "VOID · " + voided.Name);
    }

    public async Task<PrintJob?> Receipt(Ticket ticket, Guid terminalId, bool copy, CancellationToken ct)
    {
        var terminal = await TerminalWithPrinters(terminalId, ct);
        if (terminal.ReceiptPrinter is not { Active: true } printer)
        {
            return null;
        }

        var business = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct)
                       ?? new BusinessSettings();
        var values = SettingsRegistry.Read(business);
        var settings = PrintSettings.From(values);
        var logo = settings.LogoOnBill
            ? await logos.GetLogo(ReceiptBuilder.LogoWidthFor(printer.PaperWidthMm), ct)
            : null;
        // Only payments actually taken appear, oldest first. A receipt for a ticket with none
        // simply lists no payments.
        var payments = ticket.Payments.Where(p => p.Status == PaymentStatus.Final).OrderBy(p => p.TakenAt).ToList();

        // A guest who brought their own cheque can tell the till only at the end (page 71).
        var names = new Dictionary<Guid, string>();
        // This caches names for this receipt only, so one person who opened, settled and took
        // payments is looked up once.
        async Task<string> PersonCalled(Guid id)
        {
            if (names.TryGetValue(id, out var known))
            {
                return known;
            }

            // The assignment stores the name and returns it, including "?" for an unknown user, so
            // a missing user is also queried only once.
            return names[id] = await UserName(id, ct);
        }

        var receiptPayments = new List<ReceiptPayment>();
        foreach (var p in payments)
        {
            receiptPayments.Add(new ReceiptPayment(
                p.Type == PaymentType.Mpesa ? "M-Pesa" : p.Type.ToString(),
                p.Amount,
                p.Tendered,
                p.Change,
                p.Type == PaymentType.Mpesa ? p.MpesaCode : p.CardReference,
                await PersonCalled(p.BroughtByUserId)));
        }

        var slip = Slips.Receipt(
            new ReceiptSlip(
                new BusinessInfo(business.Name, business.Address, business.Phone, business.ReceiptFooter),
                ticket.ReceiptNumber ?? 0,
                ticket.Number,
                copy,
                Where(ticket),
                await PersonCalled(ticket.OpenedByUserId),
                ticket.SettledByUserId is { } cashier ? await PersonCalled(cashier) : "?",
                terminal.Name,
                BusinessClock.ToLocal(ticket.SettledAt ?? clock.GetUtcNow(), BusinessTimeZone.Find(business.TimeZone)),
                ReceiptLines(ticket, settings.ShowVoidsOnReceipt),
                DiscountLabel(ticket),
                ticket.RoundingAmount,
                receiptPayments,
                OpenDrawer: !copy && printer.OpenDrawerOnReceipt && payments.Any(p => p.Type == PaymentType.Cash),
                ShowBroughtBy: PaymentSettings.From(values).RecordBroughtBy),
            SlipStyle.For(printer, logo, business.Currency, settings));

        return queue.Enqueue(
            printer,
            PrintJobKind.Receipt,
            slip,
            ticket.Id,
            copy ? $"Receipt {ticket.ReceiptNumber} · copy" : $"Receipt {ticket.ReceiptNumber}",
            copy);
    }

    /// <summary>
    /// FirstAsync throws when no terminal has this id. Both printers are loaded untracked, so
    /// changes made to them here are not saved.
    /// </summary>
    public Task<Terminal> TerminalWithPrinters(Guid terminalId, CancellationToken ct) =>
        db.Terminals.AsNoTracking()
            .Include(t => t.ReceiptPrinter)
            .Include(t => t.DispensePrinter)
            .FirstAsync(t => t.Id == terminalId, ct);

    /// <summary>
    /// This throws for a missing or inactive printer, so callers that must print get an error the
    /// till can show. Both cases share the code "no_printer".
    /// </summary>
    public static Printer Usable(Printer? printer, string terminal, string role)
    {
        if (printer is null)
        {
            throw new DomainException(
                $"{terminal} has no {role} printer. Set one in the admin site under Terminals and printers.",
                "no_printer");
        }

        if (!printer.Active)
        {
            throw new DomainException($"{printer.Name} ({role} printer for {terminal}) is switched off.", "no_printer");
        }

        return printer;
    }

    public async Task<PrintJob?> Bill(
        Ticket ticket, Terminal terminal, Printer printer, bool reprint, bool corrected, DateTimeOffset now, CancellationToken ct)
    {
        // With no settings row, defaults are used so a bill still prints. The lowest id is taken
        // when several rows exist.
        var business = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct)
                       ?? new BusinessSettings();
        var settings = PrintSettings.From(SettingsRegistry.Read(business));
        var logo = settings.LogoOnBill
            ? await logos.GetLogo(ReceiptBuilder.LogoWidthFor(printer.PaperWidthMm), ct)
            : null;

        var slip = Slips.Bill(
            new BillSlip(
                new BusinessInfo(business.Name, business.Address, business.Phone, business.ReceiptFooter),
                ticket.BillNumber,
                ticket.Number,
                reprint,
                Where(ticket),
                await UserName(ticket.OpenedByUserId, ct),
                terminal.Name,
                BusinessClock.ToLocal(now, BusinessTimeZone.Find(business.TimeZone)),
                ticket.Lines.Where(l => l.Counts).OrderBy(l => l.AddedAt).Select(ToSlipLine).ToList(),
                corrected,
                DiscountLabel(ticket)),
            SlipStyle.For(printer, logo, business.Currency, settings));

        // A reprint flag wins over corrected, so a call with both set is described as a reprint.
        var description = reprint
            ? $"Bill {ticket.BillNumber} · reprint"
            : corrected
                ? $"Corrected bill {ticket.BillNumber}"
                : $"Bill {ticket.BillNumber}";

        return queue.Enqueue(printer, PrintJobKind.Bill, slip, ticket.Id, description, reprint);
    }

    public async Task<PrintJob?> Dispense(Ticket ticket, Terminal terminal, Printer printer, IReadOnlyList<OrderLine> lines, DateTimeOffset now, CancellationToken ct)
    {
        // Header order here is the terminal's dispense header, then the printer's, then the
        // terminal's name. This is not the same order as on a void slip.
        var header = terminal.DispenseHeader ?? printer.DispenseHeader ?? terminal.Name;
        var groups = new List<DispenseGroup>();

        // Who added a line is a different person to whoever prints this one — it also names who
        // to call (page 66) — so it is said on every line wherever the slip is printed.
        foreach (var byWaiter in lines.GroupBy(l => l.AddedByUserId))
        {
            groups.Add(new DispenseGroup(
                await UserName(byWaiter.Key, ct),
                byWaiter.Select(ToSlipLine).ToList()));
        }

        var slip = new DispenseSlip(
            header,
            Where(ticket),
            ticket.Number,
            BusinessClock.ToLocal(now, await businessClock.Zone(ct)),
            groups,
            string.IsNullOrWhiteSpace(ticket.Note) ? null : ticket.Note);

        // The round goes on the printer its people serve — page 98. A fixed one besides it
        // still heads the slip; another bartender's printer never does.
        var values = await SettingsRegistry.Load(db, ct);
        return queue.Enqueue(
            printer,
            PrintJobKind.Dispense,
            Slips.Dispense(slip, SlipStyle.For(printer, null, values.String("business.currency"), PrintSettings.From(values))),
            ticket.Id,
            $"Dispense slip · round {lines.Max(l => l.PrintRound) ?? ticket.PrintRound}",
            false);
    }

    /// <summary>
    /// A percentage shows its value with up to two decimals: 12.5 gives "Discount 12.5%" and 10
    /// gives "Discount 10%". Any other kind shows no figure, and a reason is appended in brackets
    /// when set.
    /// </summary>
    public static string? DiscountLabel(Ticket ticket) =>
        ticket.DiscountKind is { } kind
            ? kind == DiscountKind.Percent
                ? $"Discount {ticket.DiscountValue:0.##}%" + (ticket.DiscountReason is { } r ? $" ({r})" : "")
                : "Discount" + (ticket.DiscountReason is { } a ? $" ({a})" : "")
            : null;

    // A void prints as what it was but zeroed — the price paid for comps, the amount for
    // voids (page 51). The line keeps its own totals, so there is nothing to subtract.
    public static IReadOnlyList<SlipLine> ReceiptLines(Ticket ticket, bool showVoids) =>
        ticket.Lines.Where(l => l.Counts || (showVoids && l.IsVoided))
            .OrderBy(l => l.AddedAt)
            .Select(l => l.IsVoided
                ? ToSlipLine(l) with { IsVoid = true, Amount = 0, Vat = 0, Discount = 0 }
                : ToSlipLine(l))
            .ToList();

    public static SlipLine ToSlipLine(OrderLine l) => new(
        l.Quantity,
        l.Name,
        l.Options,
        l.Gross,
        l.UnitPrice,
        l.VatRate,
        l.Vat,
        // A slip is a narrow strip of paper, so it prints the short name a restaurant gave the
        // item; the full one is what the POS screen shows (page 57). An older till wrote none.
        string.IsNullOrEmpty(l.ShortName) ? l.Name : l.ShortName,
        l.Note,
        l.VatExempt,
        l.IsGift,
        l.Discount);

    /// <summary>
    /// An unknown id yields "?" rather than failing the slip.
    /// </summary>
    public async Task<string> UserName(Guid id, CancellationToken ct) =>
        await db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.Name).FirstOrDefaultAsync(ct) ?? "?";

    public static string Where(Ticket ticket)
    {
        if (ticket.Table is { } table)
        {
            // An all-digit table name such as "12" prints as "Table 12", and any other name prints
            // as it stands. An empty name is also all digits, so it prints as "Table ".
            return table.Name.All(char.IsDigit) ? $"Table {table.Name}" : table.Name;
        }

        // Without a table, the ticket is a takeaway, with the customer's name added when one was
        // given.
        return string.IsNullOrWhiteSpace(ticket.CustomerName) ? "Takeaway" : $"Takeaway · {ticket.CustomerName}";
    }
}
