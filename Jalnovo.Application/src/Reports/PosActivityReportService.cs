/*
 * Immutable records that carry a ticket's payments, approval requests and stock movements as flat
 * values, with kinds and statuses held as strings.
 */
namespace Jalnovo.Application.Reports;

public sealed record TicketPaymentDto(
    Guid Id,
    string Type,
    decimal Amount,
    decimal? Tendered,
    decimal? Change,
    string? Reference,
    string? TakenBy,
    string? BroughtBy,
    string? Shift,
    DateTimeOffset At,
    string Status,
    string? RemovedBy,
    DateTimeOffset? RemovedAt);

/// <summary>
/// Amount, DecidedBy, DecidedAt and Note are nullable, so an approval record may be built without a
/// decision or amount.
/// </summary>
public sealed record TicketApprovalDto(
    Guid Id,
    string Kind,
    string Summary,
    decimal? Amount,
    string Reason,
    string RequestedBy,
    DateTimeOffset RequestedAt,
    string Status,
    string? DecidedBy,
    DateTimeOffset? DecidedAt,
    string? Note);

public sealed record TicketMovementDto(
    string Item,
    string Location,
    string Kind,
    decimal Quantity,
    string QuantityText,
    decimal UnitCost,
    decimal Value,
    DateTimeOffset At);
