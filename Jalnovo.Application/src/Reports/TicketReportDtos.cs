namespace Jalnovo.Application.Reports;

// ---------------------------------------------------------------------------
// Ticket audit report.
//
// These shapes are what the print template and the loader share.
// ---------------------------------------------------------------------------

public sealed record TicketHeaderDto(
    Guid Id,
    long Number,
    long? ReceiptNumber,
    string Table,
    string Status,
    string OpenedBy,
    DateTimeOffset OpenedAt,
    string OpenedOn,
    string? SettledBy,
    DateTimeOffset? SettledAt,
    string? SettledOn,
    DateOnly? BusinessDate,
    DateTimeOffset PeriodOpenedAt,
    decimal Total,
    decimal Discount,
    string DiscountLabel,
    decimal Rounding,
    // Populated in both directions of a merge.
    long? MergedIntoNumber = null,
    Guid? MergedIntoId = null,
    IReadOnlyList<long>? MergedInNumbers = null,
    // A note left on the ticket.
    string? Note = null);

/// <summary>
/// One entry per price change on a ticket line; By is always set, while ApprovedBy and Reason may
/// be null. Either price can also be null, so the template must handle a missing side rather than
/// assume both exist when showing old against new.
/// </summary>
public sealed record LinePriceChangeDto(
    decimal? OldPrice,
    decimal? NewPrice,
    string By,
    // Who re-entered their PIN to authorise the change, when one was required.
    string? ApprovedBy,
    DateTimeOffset At,
    string? Reason);
