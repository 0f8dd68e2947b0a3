/*
 * Immutable records for stock deliveries: a request to receive a delivery with its lines, read
 * shapes for a recorded delivery and its lines, and a request carrying the reason for a reversal.
 */
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

public sealed record ReceiveDeliveryRequest(
    Guid SupplierId,
    string InvoiceNumber,
    DateOnly? Date,
    Guid LocationId,
    DeliveryPayment Payment,
    string? PaymentReference,
    List<DeliveryLineRequest> Lines);

public sealed record DeliveryLineDto(
    Guid StockItemId,
    string StockItem,
    string Unit,
    decimal Factor,
    decimal Quantity,
    decimal UnitCost,
    decimal LineTotal);

/// <summary>
/// Payment, Status and ReversalStatus are plain strings here, while ReceiveDeliveryRequest takes
/// Payment as DeliveryPayment.
/// </summary>
public sealed record DeliveryDto(
    Guid Id,
    DateOnly Date,
    Guid SupplierId,
    string Supplier,
    string InvoiceNumber,
    Guid LocationId,
    string Location,
    decimal Total,
    string Payment,
    string? PaymentReference,
    string Status,
    string ReversalStatus,
    string? ReversalReason,
    string RecordedBy,
    string? ApprovedBy,
    DateTimeOffset CreatedAt,
    string? RejectNote,
    IReadOnlyList<DeliveryLineDto> Lines);

public sealed record ReverseDeliveryRequest(string Reason);
