/*
 * Records of stock that leaves a location without a sale: transfers between two locations, each
 * with its item lines, and waste records for one item at one location. Both follow the same
 * pattern of fields as a delivery: a StockDocumentStatus, who created and approved it, when it was
 * posted, and a reject note. Each quantity is kept in the unit it was entered in, next to a stored
 * base quantity.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

/// <summary>Stock moved from one location to another.</summary>
public class StockTransfer : Entity
{
    public Guid FromLocationId { get; set; }
    public Guid ToLocationId { get; set; }
    public StockDocumentStatus Status { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTimeOffset? PostedAt { get; set; }
    public string? RejectNote { get; set; }
    public List<StockTransferLine> Lines { get; set; } = [];
}

/// <summary>
/// One item of a transfer, tied to it by TransferId; it names no location, since both ends come
/// from its transfer.
/// </summary>
public class StockTransferLine : Entity
{
    public Guid TransferId { get; set; }
    public Guid StockItemId { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>
    /// Stored rather than computed, unlike DeliveryLine's, so this record has no factor to derive
    /// it from.
    /// </summary>
    public decimal BaseQuantity { get; set; }
}

/// <summary>Stock thrown away, broken or spilt, with its reason.</summary>
public class WasteRecord : Entity
{
    public Guid LocationId { get; set; }
    public Guid StockItemId { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public decimal BaseQuantity { get; set; }
    public string Reason { get; set; } = "";
    public string? Note { get; set; }
    public StockDocumentStatus Status { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public decimal Cost { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTimeOffset? PostedAt { get; set; }
    public string? RejectNote { get; set; }
}
