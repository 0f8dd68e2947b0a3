using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Printers;

/// <summary>
/// Saves a new printer or changes an existing one, checking the name, paper width and address
/// against the connection mode, and auditing every save with the before and after views.
/// </summary>
public sealed class SavePrinter(
    IJalnovoDb db, PrinterAdmin admin,
    IAuditLog audit, IPosEvents events)
{
    public async Task<PrinterRow> Execute(
        Guid? id, PrinterRequest request, CancellationToken ct)
    {
        // Permission comes first, so a caller without it learns nothing, not even whether a name
        // is taken.
        var grant = await admin.Require(ct);

        // 1. The shape of the request, before anything touches the
        //    database.
        var name = (request.Name ?? "").Trim();
        // Measured after trimming, so "  A  " counts as one character and is refused.
        if (name.Length is < 2 or > 40)
            throw new DomainException(
                "The printer name must be 2 to 40 characters.");
        // Names are unique, whatever their case: 'downstairs-receipt'
        // must not be allowed beside 'Downstairs Receipt'.
        var upper = name.ToUpperInvariant();
        // The id comparison keeps a printer from clashing with its own name when it is renamed
        // only in case; on create, id is null and every printer is compared.
        if (await db.Printers.AnyAsync(
            p => p.Id != id && p.Name.ToUpper() == upper, ct))
            throw new DomainException(
                $"There is already a printer called {name}.");

        // 2. 58 and 80 mm, and nothing else.
        if (request.PaperWidthMm is not (58 or 80))
            throw new DomainException("Paper is 58 or 80 mm.");

        // 3. The address, checked against the way it connects.
        var address = await admin.ValidAddress(
            request.ConnectionMode, request.Address,
            request.OwningTerminalId, ct);

        // Stays null on create, so the audit record shows no earlier state.
        object? before = null;

        Printer printer;
        if (id is { } existing)
        {
            printer = await db.Printers.FirstOrDefaultAsync(
                p => p.Id == existing, ct)
                ?? throw new NotFoundException("Printer not found.");
            // The change is compared against what the screen read, not
            // written over whatever is there now.
            if (printer.RowVersion != request.RowVersion)
                throw new ConflictException(
                    "This printer was changed by someone else. Reload " +
                    "and try again.", "stale");
            // The original travels with the update, so of two screens
            // left open on the same printer only the first to save
            // does.
            db.Entry(printer).Property(p => p.RowVersion).OriginalValue =
                request.RowVersion;

            // A printer cannot be switched off while a terminal still
            // uses it.
            if (printer.Active && !request.Active)
            {
                var terminals = await db.Terminals.AsNoTracking()
                    .ToListAsync(ct);
                // Deactivation is checked against every terminal, loaded untracked because they
                // are only read.
                var users = PrinterAdmin.UsedBy(printer.Id, terminals);
                if (users.Count > 0)
                    throw new DomainException(
                        $"{printer.Name} is used by " +
                        $"{string.Join(", ", users.Select(u => u.Terminal))}" +
                        ". Choose another printer there first.",
                        "printer_in_use");
            }
            // Taken before the fields are overwritten, so the audit holds the old values.
            before = View(printer);
        }
        else
        {
            printer = new Printer();
            db.Printers.Add(printer);
        }

        // A printer whose connection or address changed has no known
        // status any more.
        var addressChanged = printer.ConnectionMode != request.ConnectionMode
            || printer.Address != address;

        printer.Name = name;
        printer.ConnectionMode = request.ConnectionMode;
        printer.Address = address;
        // Only a USB printer belongs to a terminal; for any other mode the owning terminal is
        // cleared, whatever the request sent.
        printer.OwningTerminalId =
            request.ConnectionMode == PrinterConnection.ViaTerminal
                ? request.OwningTerminalId
                : null;
        printer.PaperWidthMm = request.PaperWidthMm;
        printer.CutAfterSlip = request.CutAfterSlip;
        printer.OpenDrawerOnReceipt = request.OpenDrawerOnReceipt;
        printer.Active = request.Active;
        // When only the name or options change, the last known status and error are kept.
        if (addressChanged)
        {
            printer.Status = PrinterStatus.Unknown;
            printer.LastError = null;
        }

        // Written before the save, so a failed save does not keep a separate audit record.
        audit.Write(new AuditRecord(
            "printer.changed", "Printer", printer.Id.ToString(),
            before, View(printer), grant.ApprovedByUserId));

        try
        {
            await db.SaveChangesAsync(ct);
        }
        // Two owners saving at once pass the column check together;
        // only one reaches the database. The other is told as a lost
        // write, not as a DbUpdateConcurrencyException.
        catch (DbUpdateConcurrencyException)
        {
            throw new ConflictException(
                "This printer was changed by someone else. Reload " +
                "and try again.", "stale");
        }
        // The printers page updates through events.
        await events.Publish("printer.status",
            new { printer.Id, Status = printer.Status.ToString() }, ct);

        // Reads the printer back through the admin rows, so the caller gets the same shape the
        // list shows, with the new row version.
        return (await admin.Rows(printer.Id, ct))[0];
    }

    /// <summary>
    /// The audited fields; status, last error and row version are left out.
    /// </summary>
    private static object View(Printer p) => new
    {
        p.Name, ConnectionMode = p.ConnectionMode.ToString(), p.Address,
        p.OwningTerminalId, p.PaperWidthMm, p.CutAfterSlip,
        p.OpenDrawerOnReceipt, p.Active
    };
}
