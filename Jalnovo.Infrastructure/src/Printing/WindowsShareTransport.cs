/*
 * Spools raw job content to the Windows printer named by the printer's address, and fails with a
 * user-facing message on other operating systems.
 */
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Infrastructure.Printing;

public sealed class WindowsShareTransport : IPrinterTransport
{
    public const string NeedsWindows = "Windows share printing needs the server to run on Windows.";

    public PrinterConnection? Mode => PrinterConnection.WindowsShare;

    public Task Send(Printer printer, Domain.Printing.PrintJob job, CancellationToken ct)
    {
        // The blocking spool call runs on the thread pool, and the token only stops it from
        // starting.
        return Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows())
                throw new PrinterTransportException(NeedsWindows, null);

            WinSpool.PrintRaw(printer.Address, job.Content, $"Jalnovo {job.Kind}");
        }, ct);
    }
}
