/*
 * Lists up to 200 of one printer's print jobs that are in one status, newest first, as display
 * rows that carry the printer's name, once the admin check has passed.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Printers;

public sealed class ListPrinterJobs(IJalnovoDb db, PrinterAdmin admin)
{
    public async Task<IReadOnlyList<PrintJobRow>> Execute(
        Guid printerId, PrintJobStatus status, CancellationToken ct)
    {
        await admin.Require(ct);
        // The read is untracked because the rows are only shown, never changed.
        return await db.PrintJobs.AsNoTracking().Include(j => j.Printer)
            .Where(j => j.PrinterId == printerId && j.Status == status)
            .OrderByDescending(j => j.CreatedAt).Take(200)
            .Select(j => new PrintJobRow(
                j.Id, j.CreatedAt, j.Kind, j.TicketId, j.LastError,
                j.Attempts, j.Status, j.Printer.Name))
            .ToListAsync(ct);
    }
}
