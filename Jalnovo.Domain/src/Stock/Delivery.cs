using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

public class Supplier : VersionedEntity
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>The supplier's tax PIN, upper-cased.</summary>
    public string KraPin { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;
}

/// <summary>Goods received from a supplier against one invoice. Pending until approved; a posted
/// delivery is undone only through its reversal.</summary>
public class Delivery : VersionedEntity
{
    public Guid SupplierId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public DateOnly Date { get; set; }
    public Guid LocationId { get; set; }
    public DeliveryPayment Payment { get; set; }
    public string? PaymentReference { get; set; }

    public StockDocumentStatus Status { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTimeOffset? PostedAt { get; set; }
    public string? RejectNote { get; set; }
    public decimal Total { get; set; }
    public List<DeliveryLine> Lines { get; set; } = [];

    public StockDocumentStatus? ReversalStatus { get; set; }
    public string? ReversalReason { get; set; }
    public Guid? ReversalRequestedByUserId { get; set; }
    public DateTimeOffset? ReversalRequestedAt { get; set; }
    public Guid? ReversalApprovedByUserId { get; set; }
    public DateTimeOffset? ReversedAt { get; set; }
}

/// <summary>One item of a delivery, in the unit it came in.</summary>
public class DeliveryLine : Entity
{
    public Guid DeliveryId { get; set; }
    public Guid StockItemId { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>Base units in one <see cref="Unit"/>.</summary>
    public decimal Factor { get; set; } = 1m;
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }

    public decimal BaseQuantity => Quantity * Factor;
    public decimal BaseUnitCost => Factor == 0 ? 0 : UnitCost / Factor;
}
