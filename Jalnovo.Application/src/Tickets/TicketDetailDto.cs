using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Full snapshot of a ticket and its order lines.
/// </summary>
public sealed record TicketDetailDto(
    Guid Id,
    long Number,
    string Status,
    Guid? TableId,
    string TableName,
    string? CustomerName,
    string? OpenedBy,
    DateTimeOffset OpenedAt,
    DateTimeOffset LastActivityAt,
    string? Note,
    decimal Total,
    IReadOnlyList<OrderLineDto> Lines,
    LockDto? Lock,
    long RowVersion,
    int BillNumber = 0,
    int NewLines = 0,
    IReadOnlyList<FailedJobDto>? FailedJobs = null,
    decimal Subtotal = 0m,
    decimal DiscountTotal = 0m,
    string? DiscountLabel = null,
    IReadOnlyList<PendingRequestDto>? Pending = null,
    IReadOnlyList<PaymentDto>? Payments = null,
    decimal AmountDue = 0m,
    decimal Rounding = 0m,
    decimal Remaining = 0m,
    long? ReceiptNumber = null,
    Guid? DefaultBroughtById = null,
    IReadOnlyList<VatLineDto>? VatLines = null);
