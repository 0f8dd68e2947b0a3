namespace Jalnovo.Application.Printing;

/// <summary>Everything the customer receipt needs, frozen at print time so reprints are identical.</summary>
public sealed record ReceiptSlip(
    BusinessInfo Business,
    long ReceiptNumber,
    long TicketNumber,
    bool Copy,
    string? Where,
    string? Waiter,
    string? Cashier,
    string Terminal,
    DateTimeOffset At,
    IReadOnlyList<SlipLine> Lines,
    string? DiscountLabel,
    decimal Rounding,
    IReadOnlyList<ReceiptPayment> Payments,
    bool OpenDrawer = false,
    /// <summary>Lower the merchandiser band when it adds nothing (cash-only, no tendered/change).</summary>
    bool ShowBroughtBy = true);
