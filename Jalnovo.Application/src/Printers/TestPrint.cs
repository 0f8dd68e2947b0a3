/*
 * Queues a test page on one active printer. The caller must hold devices.manage. The page is drawn
 * from the business settings, the logo and the printer, then queued through PrintQueue, audited
 * and saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Printers;

// A test page takes the same path a slip takes: drawn, then queued as
// a PrintJob for the printing host.
public sealed record TestPrintQueued(Guid PrintJobId);

public sealed class TestPrint(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, PrintQueue queue, ILogoProvider logos,
    IAuditLog audit, Jalnovo.Application.Settings.BusinessClock businessClock)
{
    public async Task<TestPrintQueued> Execute(Guid printerId, CancellationToken ct)
    {
        // The permission check runs first, and its grant supplies the approver recorded in the
        // audit.
        var grant = await permissions.Require(
            session.RequireUser(), "devices.manage", approval.ApprovalToken, ct);

        var printer = await db.Printers.Include(p => p.OwningTerminal)
            .FirstOrDefaultAsync(p => p.Id == printerId, ct)
            ?? throw new NotFoundException("Printer not found.");
        // An inactive printer is refused before anything is drawn or queued.
        if (!printer.Active)
            throw new DomainException("This printer is not active.");

        // The first settings row by Id is used. If there is none, the slip falls back to an empty
        // name, 16% VAT and KES.
        var business = await db.BusinessSettings.AsNoTracking()
            .OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        // The logo is fetched at the width that suits this printer's paper size.
        var logo = await logos.GetLogo(
            ReceiptBuilder.LogoWidthFor(printer.PaperWidthMm), ct);
        var settings = PrintSettings.From(
            SettingsRegistry.Read(business));
        var terminal = printer.OwningTerminal?.Name;
        var document = Slips.Test(
            new TestSlip(business?.Name ?? "", printer.Name,
                printer.ConnectionText(terminal), printer.PaperWidthMm,
                business?.VatRate ?? 16m,
                await businessClock.Now(ct)),
            SlipStyle.For(printer, logo, business?.Currency ?? "KES", settings));
        var job = queue.Enqueue(
            printer, PrintJobKind.Test, document);
        audit.Write(new AuditRecord("printer.test", "Printer",
            printer.Id.ToString(), null, new { JobId = job.Id },
            grant.ApprovedByUserId));
        // Nothing is persisted until this save, which runs after the job is queued and audited.
        await db.SaveChangesAsync(ct);
        return new TestPrintQueued(job.Id);
    }
}
