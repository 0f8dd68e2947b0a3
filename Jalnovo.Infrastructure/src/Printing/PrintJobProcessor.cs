using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// One pass over the queue: every due job, oldest first, goes through the transport of its printer's
/// connection (all of them through the file transport when Jalnovo:Printing:Transport is File). A job
/// that got through is Sent; one that did not waits its backoff, and is Failed after its last attempt.
/// The printer keeps what the last send showed.
/// </summary>
public sealed class PrintJobProcessor(
    IJalnovoDb db, IEnumerable<IPrinterTransport> transports, IOptions<JalnovoOptions> options,
    TimeProvider clock, IPosEvents events, ILogger<PrintJobProcessor> log)
{
    /// <summary>Sends what is due; returns when the next queued job falls due, or null when none is queued.</summary>
    public async Task<DateTimeOffset?> Run(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var due = await db.PrintJobs
            .Where(j => j.Status == PrintJobStatus.Queued && j.NextAttemptAt <= now)
            .OrderBy(j => j.CreatedAt).ToListAsync(ct);
        var ids = due.Select(j => j.PrinterId).Distinct().ToList();
        // Read untracked: the printer's state is written on its own, so it never takes a row version
        // from an owner who is editing the printer.
        var printers = await db.Printers.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        foreach (var job in due)
            await Send(job, printers[job.PrinterId], ct);

        return await db.PrintJobs.Where(j => j.Status == PrintJobStatus.Queued)
            .MinAsync(j => (DateTimeOffset?)j.NextAttemptAt, ct);
    }

    private async Task Send(PrintJob job, Printer printer, CancellationToken ct)
    {
        var transport = options.Value.Printing.Transport == PrintTransportMode.File
            ? transports.First(t => t.Mode is null)
            : transports.FirstOrDefault(t => t.Mode == printer.ConnectionMode) ?? transports.First(t => t.Mode is null);
        var was = printer.Status;
        try
        {
            await transport.Send(printer, job, ct);
            job.MarkSent(clock.GetUtcNow());
            printer.Status = PrinterStatus.Online;
            printer.LastError = null;
            printer.LastPrintedAt = job.SentAt;
        }
        catch (PrinterTransportException error)
        {
            if (job.MarkAttemptFailed(error.Message, clock.GetUtcNow()))
                log.LogWarning("Print job {JobId} ({Kind}) on {Printer} failed for good: {Error}", job.Id, job.Kind, printer.Name, error.Message);
            printer.Status = PrinterStatus.Error;
            printer.LastError = error.Message;
        }

        await db.SaveChangesAsync(ct);
        await PrinterState.Store(db, events, printer, was, ct);
    }
}

/// <summary>Writes a printer's Status, LastError and LastPrintedAt, and tells the printers page when the status moved.</summary>
internal static class PrinterState
{
    public static async Task Store(IJalnovoDb db, IPosEvents events, Printer printer, PrinterStatus was, CancellationToken ct)
    {
        await db.Printers.Where(p => p.Id == printer.Id).ExecuteUpdateAsync(s => s
            .SetProperty(p => p.Status, printer.Status)
            .SetProperty(p => p.LastError, printer.LastError)
            .SetProperty(p => p.LastPrintedAt, printer.LastPrintedAt), ct);
        if (printer.Status != was)
            await events.Publish("printer.status", new { printer.Id, Status = printer.Status.ToString() }, ct);
    }
}
