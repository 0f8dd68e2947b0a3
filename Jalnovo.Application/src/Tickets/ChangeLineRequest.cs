namespace Jalnovo.Application.Tickets;

/// <summary>The new quantity for a ticket line.</summary>
public sealed record ChangeLineRequest(decimal Quantity);
