using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

public enum StockCategory { Beer, Spirits, SoftDrinks, Food, Other }
public enum StockUnit { Bottle, Can, Piece, Ml, G }
/// <summary>
/// How a delivery was paid; OnCredit means nothing was paid yet.
/// </summary>
public enum DeliveryPayment { OnCredit, Cash, Mpesa, Bank }

/// <summary>One book for everything on the floor except food: kind separates a
/// sale from a waste from a count adjustment. The physical sign of each kind is
/// the posting rule's; this enum is the vocabulary it is written in.</summary>
public enum StockMovementKind
{
    /// <summary>
    /// Reversal and return kinds exist so stock entries are offset by new rows rather than edited.
    /// </summary>
    Opening, Delivery, DeliveryReversal, Sale, VoidReturn, Waste,
    TransferOut, TransferIn, CountAdjust
}

public enum StockDocumentStatus { Pending, Posted, Rejected }
/// <summary>
/// A partial count covers only some items.
/// </summary>
public enum StockCountKind { Full, Partial }

/// <summary>A losable attempt, unlike the inventory: Rejected lets a
/// fresh draft be opened, because a count that never posted is not a record of
/// one that did.</summary>
public enum StockCountStatus { Draft, Submitted, Approved, Rejected }
