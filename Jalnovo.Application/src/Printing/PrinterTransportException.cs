namespace Jalnovo.Application.Printing;

/// <summary>
/// A transport that could not be reached or could not finish a job. Raised by <see cref="NetworkPrinterTransport"/>
/// (host unreachable, port refused, write failed midway) and by the in-band reads — status, drawer
/// — that aborted before producing an answer. One type, because "the printer cannot be reached"
/// is one fact: a fork catches this, not a socket class.
/// </summary>
public class PrinterTransportException : Exception
{
    /// <summary>
    /// inner may be null when the failure is found in-band rather than thrown by the socket.
    /// </summary>
    public PrinterTransportException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
