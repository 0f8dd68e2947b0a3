/*
 * Sends a print job through the terminal a printer is attached to, passing the printer's address
 * and the job content to that terminal's print channel.
 */
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Infrastructure.Printing;

public sealed class ViaTerminalTransport : IPrinterTransport
{
    private readonly ITerminalPrintChannel _channel;

    public ViaTerminalTransport(ITerminalPrintChannel channel)
    {
        _channel = channel;
    }

    public PrinterConnection? Mode => PrinterConnection.ViaTerminal;

    public Task Send(Printer printer, PrintJob job, CancellationToken ct)
    {
        // Throws when called instead of returning a faulted task.
        if (printer.OwningTerminalId is not { } terminalId)
            throw new PrinterTransportException("Pick the terminal this printer is plugged into.", null);

        return _channel.Print(terminalId, printer.Address, job.Content, ct);
    }
}
