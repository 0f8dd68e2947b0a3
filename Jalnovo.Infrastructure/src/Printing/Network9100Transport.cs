using System.Globalization;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// A printer on the network that takes raw bytes on a TCP port (9100 by custom): connect, write the
/// job, close. The printer gets <see cref="PrintingOptions.NetworkTimeoutSeconds"/> for the whole of it.
/// </summary>
public sealed class Network9100Transport(IOptions<JalnovoOptions> options) : IPrinterTransport
{
    public PrinterConnection? Mode => PrinterConnection.Network9100;

    public Task Send(Printer printer, PrintJob job, CancellationToken ct) =>
        Talk(printer.Address, options.Value.Printing.NetworkTimeoutSeconds, job.Content, ct);

    /// <summary>
    /// Connects to <paramref name="address"/> (host, or host:port) and writes <paramref name="content"/>;
    /// empty content only proves the printer takes the connection.
    /// </summary>
    public static async Task Talk(string address, int timeoutSeconds, byte[] content, CancellationToken ct)
    {
        // The last colon splits off the port, as PrinterAdmin stores it; a bare host means 9100.
        var colon = address.LastIndexOf(':');
        var host = colon > 0 ? address[..colon] : address;
        var port = colon > 0 && int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 9100;

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, limit.Token);
            await client.GetStream().WriteAsync(content, limit.Token);
            // The send side is closed before the socket, so the printer sees the end of the job.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PrinterTransportException($"The printer at {host}:{port} did not answer within {timeoutSeconds} s.", ex);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            throw new PrinterTransportException($"The printer at {host}:{port} can't be reached: {ex.Message}", ex);
        }
    }
}
