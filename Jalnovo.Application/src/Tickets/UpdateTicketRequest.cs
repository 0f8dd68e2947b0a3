namespace Jalnovo.Application.Tickets;

/// <summary>Whatever the cashier typed for the ticket as a whole — a table note, a name
/// to call.</summary>
public sealed record UpdateTicketRequest(string? Note, string? CustomerName);
