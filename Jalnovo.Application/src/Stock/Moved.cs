using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>A movement just written, with what it was worth.</summary>
public sealed record Moved(StockMovement Movement)
{
    /// <summary>
    /// Signed like the quantity: an outgoing movement has a negative value.
    /// </summary>
    public decimal Value => Movement.Quantity * Movement.UnitCost;
}
