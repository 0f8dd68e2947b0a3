namespace Jalnovo.Application.Terminals;

/// <summary>One device for the Settings → Terminals list.</summary>
public sealed record TerminalRow(
    Guid Id,
    string Name,
    string Status,
    DateTimeOffset? LastSeenAt,
    string? CurrentUser,
    string? AppVersion,
    Guid? PriceListId,
    string? PriceListName,
    Guid? DispensePrinterId,
    string? DispensePrinterName,
    string? DispenseHeader,
    string? EffectiveDispenseHeader,
    Guid? ReceiptPrinterId,
    string? ReceiptPrinterName,
    // Active: whether the terminal is enabled; Paired: whether a device currently holds a pair token.
    bool Active,
    bool Paired,
    // The device's self-reported local printer inventory, and the current routing per channel.
    IReadOnlyList<string> LocalPrinters,
    string? RoutingPreview,
    // Optimistic-concurrency token for the settings editor.
    long RowVersion,
    // Default Inventory Location the terminal sells from.
    Guid? SellsFromLocationId = null,
    string? SellsFromLocationName = null);
