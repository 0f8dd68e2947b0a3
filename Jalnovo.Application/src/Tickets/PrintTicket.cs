namespace Jalnovo.Application.Tickets;

using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Stock;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Settings;

/// <summary>Turns a ticket's fresh work into paper.</summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Choosing the printer is choosing the terminal: the receipt and dispense
/// printers are the ones the editing terminal serves.</description></item>
/// <item><description>Stock is sold for a round in the same unit of work as the print jobs that
/// record it.</description></item>
/// </list>
/// </remarks>
public sealed class PrintTicket(
    IJalnovoDb db, TicketEditing editing, IPermissionService permissions, IApprovalTokenSource approval,
    TicketPrints prints, StockSelling stock, IAuditLog audit, TicketEvents events, TimeProvider clock)
{
    /// <summary>
    /// "Print": bill and dispense in one step. Not available when the business uses separate
    /// Send and Bill buttons (print.mode).
    /// </summary>
    public async Task<TicketDetailDto> Print(Guid id, CancellationToken ct)
    {
        // Print is refused under SendAndBill because it would stamp a round and bill in one step,
        // bypassing the separate buttons.
        var settings = await SettingsRegistry.Load(db, ct);
        if (settings.Enum<PrintMode>("print.mode") is PrintMode.SendAndBill)
            throw new ConflictException("This business uses separate Send and Print bill buttons.", "send_and_bill_mode");

        return await Run(id, bill: true, dispense: true, ct);
    }

    /// <summary>"Send": stamp the round and go (print.mode — "Send just stamps the round").</summary>
    public Task<TicketDetailDto> Send(Guid id, CancellationToken ct) => Run(id, bill: false, dispense: true, ct);

    /// <summary>"Bill": paper for the customer — a copy of the bill when it is still current, else a
    /// fresh bill.</summary>
    /// <remarks>
    /// The bill is current when it exists (BillNumber &gt; 0), was printed for the latest round
    /// (BilledRound = PrintRound) and nothing new has been added since (New = 0).
    /// </remarks>
    public async Task<TicketDetailDto> PrintBill(Guid id, CancellationToken ct)
    {
        var bill = await db.Tickets.AsNoTracking().Where(k => k.Id == id)
            .Select(k => new { k.BillNumber, k.BilledRound, k.PrintRound, New = k.Lines.Count(l => l.Status == OrderLineStatus.New) })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Ticket not found.");

        // A copy is only valid while the bill still matches the ticket: any later round or unsent
        // line means the printed bill is stale, so a fresh bill with a new number is printed
        // instead.
        return bill.BillNumber > 0 && bill.BilledRound == bill.PrintRound && bill.New == 0
            ? await Reprint(id, ct)
            : await Run(id, bill: true, dispense: false, ct);
    }

    /// <summary>Copy of the bill to a printer — stamps no print round.</summary>
    public async Task<TicketDetailDto> Reprint(Guid id, CancellationToken ct)
    {
        await using var edit = await editing.Open(id, ct);

        // A copy may not hide unsent lines; it stamps no round, so new lines would stay unprinted
        // while the customer sees an outdated bill.
        TicketPrints.EnsureNothingNew(edit.Ticket);

        // Reprint uses its own permission, separate from ticket.print, so copies can be restricted
        // independently.
        var grant = await permissions.Require(edit.User, "ticket.reprint", approval.ApprovalToken, ct);

        await prints.Reprint(edit.Ticket, edit.TerminalId, grant.ApprovedByUserId, ct);

        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);

        await events.Changed(edit.Ticket, edit.Ticket.TableId, ct);
        return await TicketDetails.Mine(db, edit.Ticket, edit.User, ct);
    }

    private async Task<TicketDetailDto> Run(Guid id, bool bill, bool dispense, CancellationToken ct)
    {
        await using var edit = await editing.Open(id, ct);

        var grant = await permissions.Require(edit.User, "ticket.print", approval.ApprovalToken, ct);

        var ticket = edit.Ticket;
        // Lines are ordered by when they were added so the dispense slip lists them in ordering
        // sequence.
        var fresh = ticket.Lines
            .Where(l => l.Status == OrderLineStatus.New)
            .OrderBy(l => l.AddedAt)
            .ToList();

        // Send and Print must carry new lines; without this a round would be stamped with no lines
        // and an empty dispense slip printed.
        if (dispense && fresh.Count is 0)
            throw new ConflictException("There is nothing new to print.", "nothing_new");

        // A bill print needs something billable.
        if (!dispense && !ticket.Lines.Any(l => l.Counts))
            throw new DomainException("There is nothing on this ticket to bill.");

        var terminal = await prints.TerminalWithPrinters(edit.TerminalId, ct);

        // The printer is resolved before any state changes, so an unusable printer fails the
        // request without stamping a round or deducting stock.
        var receiptPrinter = bill ? TicketPrints.Usable(terminal.ReceiptPrinter, terminal.Name, "receipt") : null;
        var dispensePrinter = dispense ? TicketPrints.Usable(terminal.DispensePrinter, terminal.Name, "dispense") : null;

        var now = clock.GetUtcNow();

        if (dispensePrinter is not null)
        {
            // The round is stamped only when a dispense printer is involved, so a bill-only run
            // leaves PrintRound unchanged and BilledRound records the round the bill covers.
            ticket.PrintRound++;
            foreach (var line in fresh)
            {
                line.Status = OrderLineStatus.Printed;
                line.PrintRound = ticket.PrintRound;
                line.PrintedAt = now;
                line.DispensePrinterId = dispensePrinter.Id;
            }
        }

        // Stock leaves for exactly the lines of the round just stamped, in the same transaction.
        if (dispensePrinter is not null)
            await stock.Sell(ticket, ticket.PrintRound, fresh, edit.TerminalId, edit.User.UserId, (await WorkPeriods.Current(db, ct))?.Id, now, ct);

        var jobs = new List<Jalnovo.Domain.Printing.PrintJob>();

        if (receiptPrinter is not null)
        {
            // Every fresh bill takes the next number, so a bill printed after new rounds is
            // distinguishable from the earlier one; BilledRound is what PrintBill compares against
            // PrintRound.
            ticket.BillNumber++;
            ticket.BilledRound = ticket.PrintRound;
            ticket.BillPrintedAt = now;

            jobs.Add(await prints.Bill(ticket, terminal, receiptPrinter, reprint: false, corrected: false, now, ct));
        }

        if (dispensePrinter is not null)
            jobs.Add(await prints.Dispense(ticket, terminal, dispensePrinter, fresh, now, ct));

        // Changes are saved and committed together, so round stamps, stock movements, print jobs
        // and the audit entry either all persist or none do.
        ticket.Touch(now);

        audit.Write(new AuditRecord(
            "ticket.printed", "Ticket", ticket.Id.ToString(),
            NewValue: new
            {
                ticket.Number,
                receipt = receiptPrinter is null ? null : (int?)ticket.BillNumber,
                round = dispense ? (int?)ticket.PrintRound : null,
                lines = fresh.Count,
                ticket.Total,
                jobs = jobs.Select(j => new { j.Id, Kind = j.Kind.ToString() })
            },
            ApprovedByUserId: grant.ApprovedByUserId));

        await db.SaveChangesAsync(ct);
        await edit.Transaction.CommitAsync(ct);

        // Listeners are told only after commit, so they never see a change that was later rolled
        // back.
        await events.Changed(ticket, ticket.TableId, ct);
        return await TicketDetails.Mine(db, ticket, edit.User, ct);
    }

    /// <summary>Where this ticket's paper goes (see <see cref="TicketPrints.Where"/>).</summary>
    public static string Where(Ticket ticket) => TicketPrints.Where(ticket);
}
