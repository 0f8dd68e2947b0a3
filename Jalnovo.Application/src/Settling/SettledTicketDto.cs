namespace Jalnovo.Application.Settling;

/// <summary>
/// A settled ticket for the settlements list.
/// </summary>
/// <param name="Id">Ticket id.</param>
/// <param name="ReceiptNumber">Stamped receipt number.</param>
/// <param name="Number">Ticket number.</param>
/// <param name="Where">Where the ticket was served.</param>
/// <param name="Total">Bill total.</param>
/// <param name="PaymentTypes">Tender types used.</param>
/// <param name="Cashier">Settling cashier display name.</param>
/// <param name="SettledAt">Settlement time.</param>
public sealed record SettledTicketDto(
    Guid Id,
    long ReceiptNumber,
    long Number,
    string Where,
    decimal Total,
    IReadOnlyList<string> PaymentTypes,
    string? Cashier,
    DateTimeOffset SettledAt);
