namespace Jalnovo.Application.Tickets;

/// <summary>A cashier has tapped an item: its options and how many.</summary>
public sealed record AddLineRequest(Guid MenuItemId, IReadOnlyList<Guid> OptionIds, decimal Quantity, string? Note = null);
