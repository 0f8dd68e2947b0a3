using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Printers;

/// <summary>The printer listing: one printer, with the tills that use it.</summary>
public sealed record PrinterRow(
    Guid Id,
    string Name,
    PrinterConnection ConnectionMode,
    string Address,
    Guid? OwningTerminalId,
    string OwningTerminalName,
    string ConnectionText,
    int PaperWidthMm,
    bool CutAfterSlip,
    bool OpenDrawerOnReceipt,
    bool Active,
    PrinterStatus Status,
    string LastError,
    DateTimeOffset? LastPrintedAt,
    int FailedJobs,
    IReadOnlyList<PrinterUse> UsedBy,
    string DispenseTemplate,
    long RowVersion);

/// <summary>Values for saving a printer.</summary>
public sealed record PrinterRequest(
    string Name,
    PrinterConnection ConnectionMode,
    string Address,
    Guid? OwningTerminalId,
    int PaperWidthMm,
    bool CutAfterSlip,
    bool OpenDrawerOnReceipt,
    bool Active,
    long RowVersion = 0);

/// <summary>Values for checking that a saved or draft printer connection is reachable.</summary>
public sealed record CheckPrinterRequest(
    PrinterConnection ConnectionMode,
    string Address,
    Guid? OwningTerminalId);

/// <summary>
/// Whether a printer is reachable. A failed reachability test is reported as data.
/// </summary>
public sealed record CheckResult(bool Reachable, string Message);
