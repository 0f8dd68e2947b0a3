/*
 * Immutable records describing print entries and order lines of a ticket. Each line nests its own
 * list of price changes, and nullable fields cover optional values such as printer, send time and
 * void or cancel details.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Reports
{
    /// <summary>
    /// Positional record, so equality compares every field by value.
    /// </summary>
    public sealed record TicketPrintDto(
        Guid Id,
        string Kind,
        string Label,
        string? Printer,
        DateTimeOffset At,
        DateTimeOffset? SentAt,
        string? By,
        string Status,
        bool Reprint,
        string? Text,
        string? Error);

    /// <summary>
    /// Record equality compares PriceChanges by list reference, not by its contents.
    /// </summary>
    public sealed record TicketLineDto(
        Guid Id,
        string Name,
        string? Options,
        string? Note,
        decimal Quantity,
        decimal UnitPrice,
        decimal? OriginalUnitPrice,
        decimal Gross,
        decimal Discount,
        decimal Amount,
        string Status,
        bool Gift,
        string? AddedBy,
        string? Terminal,
        DateTimeOffset AddedAt,
        int? PrintRound,
        DateTimeOffset? PrintedAt,
        string? VoidedBy,
        DateTimeOffset? VoidedAt,
        string? VoidReason,
        string? CancelledBy,
        DateTimeOffset? CancelledAt,
        IReadOnlyList<LinePriceChangeDto> PriceChanges);
}
