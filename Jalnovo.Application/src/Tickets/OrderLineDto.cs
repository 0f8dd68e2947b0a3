namespace Jalnovo.Application.Tickets;

/// <summary>An order line enriched with its pending request (void / gift), for display.</summary>
public sealed record OrderLineDto(
    Guid Id,
    Guid? MenuItemId,
    string Name,
    string ShortName,
    string? Options,
    string? Note,
    decimal Quantity,
    decimal UnitPrice,
    decimal Gross,
    string Status,
    int? PrintRound,
    Guid AddedById,
    string AddedBy,
    string AddedOn,
    DateTimeOffset AddedAt,
    DateTimeOffset? PrintedAt,
    bool Voided,
    bool IsGift = false,
    decimal? OriginalUnitPrice = null,
    decimal Discount = 0m,
    string? VoidReason = null,
    PendingRequestDto? Pending = null);

/// <summary>A pending request to display on a line.</summary>
public sealed record PendingRequestDto(Guid Id, string Kind, string Summary, string RequestedBy, bool Mine);
