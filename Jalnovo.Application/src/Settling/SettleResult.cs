namespace Jalnovo.Application.Settling;

/// <summary>
/// Outcome of a successful settlement.
/// </summary>
/// <param name="LogOut">True when the user is to be logged out after settling.</param>
public sealed record SettleResult(
    Guid TicketId,
    long ReceiptNumber,
    decimal Total,
    decimal Change,
    bool LogOut = false);
