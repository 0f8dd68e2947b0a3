using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// WasPoured is nullable, so a request can leave it unstated rather than saying false.
/// </summary>
public sealed record VoidLineRequest(decimal Quantity, string Reason, string? Note = null, bool? WasPoured = null);
public sealed record GiftLineRequest(decimal Quantity, string Reason, string? Note = null);

/// <summary>A discount request: its kind, value, reason and optional note.</summary>
public sealed record DiscountRequest(DiscountKind? Kind, decimal Value, string? Reason, string? Note = null);

/// <summary>
/// Reason is nullable here; callers can pass it to FreeText with required set as their rule needs.
/// </summary>
public sealed record ChangePriceRequest(decimal Quantity, decimal NewUnitPrice, string? Reason);
public sealed record ReprintRequest(string? Reason = null);

/// <summary>The actor attributed on a ticket action: the requester, the terminal, who approved it, and optionally the request.</summary>
public sealed record TicketActor(
    Guid UserId, string UserName, Guid TerminalId,
    Guid ApprovedById, string ApproverName, Guid? RequestId = null);
