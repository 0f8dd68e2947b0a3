using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Printing;

/// <summary>The business logo, ready for a thermal head.</summary>
public interface ILogoProvider
{
    Task<MonoBitmap?> GetLogo(int maxWidthDots, CancellationToken ct = default);
}

/// <summary>Reads uploaded logo images and draws the printable copy back out.</summary>
public interface ILogoImages
{
    LogoImage? Read(byte[] bytes);
    Task Refresh(CancellationToken ct = default);
    byte[] ToPng(MonoBitmap bitmap);
}

/// <summary>Gets a job's bytes to a printer; one per connection mode. Failures are <see cref="PrinterTransportException"/>.</summary>
public interface IPrinterTransport
{
    /// <summary>The connection this transport serves; null serves any.</summary>
    PrinterConnection? Mode { get; }
    Task Send(Printer printer, PrintJob job, CancellationToken ct);
}

/// <summary>Whether a printer can be reached at an address, without printing.</summary>
public interface IPrinterChecker
{
    Task Check(PrinterConnection connection, string address, Guid? owningTerminalId, CancellationToken ct);
}

/// <summary>Sends bytes to a USB printer on a till, over the till's live connection.</summary>
public interface ITerminalPrintChannel
{
    Task Print(Guid terminalId, string address, byte[] content, CancellationToken ct);
}
