using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// Looks at every active printer now and then, without printing, so the printers page and /health
/// show a printer that went away before a slip is lost on it: Online or Error with the reason, and a
/// printer.status event when that changes.
/// </summary>
public sealed class PrinterHealthMonitor(IServiceScopeFactory scopes, ILogger<PrinterHealthMonitor> log) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first probe runs at start, before the first minute passes.
        using var timer = new PeriodicTimer(Every);
        try
        {
            do
            {
                try
                {
                    await Probe(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Checking the printers failed");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task Probe(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<IJalnovoDb>();
        var checker = scope.ServiceProvider.GetRequiredService<IPrinterChecker>();
        var events = scope.ServiceProvider.GetRequiredService<IPosEvents>();

        // The printers are untracked. The new Status and LastError reach the database only through
        // PrinterState.Store.
        foreach (var printer in await db.Printers.AsNoTracking().Where(p => p.Active).ToListAsync(ct))
        {
            // The old values are kept so that an unchanged printer costs no write.
            var (was, wasError) = (printer.Status, printer.LastError);
            try
            {
                // Printers are checked one after another, so a silent network printer holds up the
                // rest for up to its timeout.
                await checker.Check(printer.ConnectionMode, printer.Address, printer.OwningTerminalId, ct);
                (printer.Status, printer.LastError) = (PrinterStatus.Online, null);
            }
            catch (PrinterTransportException error)
            {
                (printer.Status, printer.LastError) = (PrinterStatus.Error, error.Message);
            }

            // A change in the error text alone is stored, but it raises no printer.status event,
            // since Store publishes only a status change.
            if (printer.Status != was || printer.LastError != wasError)
                await PrinterState.Store(db, events, printer, was, ct);
        }
    }
}
