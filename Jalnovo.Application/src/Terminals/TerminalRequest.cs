namespace Jalnovo.Application.Terminals;

/// <summary>Settings → Terminals "save single" body — one terminal with its settings.</summary>
public sealed record TerminalRequest(
    string Name,
    Guid? PriceListId,
    // Printer and header overrides for the terminal.
    Guid? DispensePrinterId,
    string? DispenseHeader,
    Guid? ReceiptPrinterId,
    // Active = false disables the terminal; RowVersion = optimistic-concurrency token.
    bool Active,
    long RowVersion,
    // Default Inventory Location: the location a terminal sells from by default.
    Guid? SellsFromLocationId = null);
