using Microsoft.Extensions.Options;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// Whether a printer answers at an address, printing nothing: a network printer takes the connection,
/// the Windows spooler knows the printer, the till takes an empty job for it. The file printer is always there.
/// </summary>
public sealed class PrinterChecker(IOptions<JalnovoOptions> options, ITerminalPrintChannel terminals) : IPrinterChecker
{
    public async Task Check(PrinterConnection connection, string address, Guid? owningTerminalId, CancellationToken ct)
    {
        switch (connection)
        {
            case PrinterConnection.Network9100:
                await Network9100Transport.Talk(address, options.Value.Printing.NetworkTimeoutSeconds, [], ct);
                break;

            case PrinterConnection.WindowsShare:
                await Task.Run(() =>
                {
                    if (!OperatingSystem.IsWindows())
                        throw new PrinterTransportException(WindowsShareTransport.NeedsWindows, null);
                    WinSpool.Check(address);
                }, ct);
                break;

            case PrinterConnection.ViaTerminal:
                if (owningTerminalId is not { } terminalId)
                    throw new PrinterTransportException("Pick the terminal this printer is plugged into.", null);
                await terminals.Print(terminalId, address, [], ct);
                break;
        }
    }
}
