using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Devices;

public class Printer : VersionedEntity
{
    public string Name { get; set; } = "";
    /// <summary>Host name or IP address.</summary>
    public string Address { get; set; } = "";
    public PrinterConnection ConnectionMode { get; set; }
    /// <summary>For USB printers: the till they're plugged into. Null for network printers.</summary>
    public Guid? OwningTerminalId { get; set; }
    public Terminal? OwningTerminal { get; set; }
    /// <summary>
    /// 80mm is the default roll width; any width other than 58 gets 42 columns.
    /// </summary>
    public int PaperWidthMm { get; set; } = 80;
    public bool CutAfterSlip { get; set; } = true;
    public string? DispenseTemplate { get; set; }
    /// <summary>The title on a dispense slip, such as "BAR" or "KITCHEN".</summary>
    public string? DispenseHeader { get; set; }
    public bool OpenDrawerOnReceipt { get; set; }
    public PrinterStatus Status { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastPrintedAt { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>Characters across one line: 42 on an 80mm head, 32 on a 58mm one.</summary>
    public int Columns => PaperWidthMm == 58 ? 32 : 42;

    /// <summary>How this printer is reached, as shown in the admin list.</summary>
    public string ConnectionText(string? owningTerminalName) => ConnectionMode switch
    {
        PrinterConnection.Network9100 => $"Network · {Address}",
        PrinterConnection.WindowsShare => $"Windows share · {Address}",
        PrinterConnection.ViaTerminal => $"Via terminal (USB) · {owningTerminalName ?? "?"}",
        _ => "File (dev)"
    };
}
