using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

/// <summary>A place stock is kept and sold from: a bar, a store room.</summary>
public class StockLocation : VersionedEntity
{
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
}

/// <summary>What one location holds of one item, in base units.</summary>
public class StockLevel : Entity
{
    public Guid StockItemId { get; set; }
    public Guid LocationId { get; set; }
    public decimal OnHand { get; set; }
    public decimal? ReorderLevel { get; set; }
}

/// <summary>One entry in the stock book: a signed quantity in base units, at a cost, and what caused it.</summary>
public class StockMovement : Entity
{
    public Guid StockItemId { get; set; }
    public Guid LocationId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public StockMovementKind Kind { get; set; }
    /// <summary>What the reference points at: "OrderLine", "Delivery", "Waste", "Transfer", "Count".</summary>
    public string ReferenceType { get; set; } = "";
    public Guid? ReferenceId { get; set; }
    /// <summary>For a sale: the quantity of the order line that drew this.</summary>
    public decimal? LineQuantity { get; set; }
    public Guid? UserId { get; set; }
    public Guid? WorkPeriodId { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>One ingredient of a menu item: how much of a stock item one sale takes.</summary>
public class RecipeLine : Entity
{
    public Guid MenuItemId { get; set; }
    public Guid StockItemId { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public decimal BaseQuantity { get; set; }
    public int SortOrder { get; set; }
}
