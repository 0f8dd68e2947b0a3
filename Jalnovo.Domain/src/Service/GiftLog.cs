using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>An audit row for a line priced at zero after the fact, rather than being added free.</summary>
public class GiftLog : Entity, ITrainingData
{
    /// <summary>Whether this belongs to a ticket in training rather than real service.</summary>
    public bool IsTraining { get; set; }

    /// <summary>
    /// One row for each gift; a line given twice would leave two rows.
    /// </summary>
    public required Guid TicketId { get; set; }

    public required Guid OrderLineId { get; set; }
    public Guid? MenuItemId { get; set; }

    public string ItemName { get; set; } = "";
    public decimal Quantity { get; set; }

    /// <summary>The price of the item before the giveaway.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// The value given away, worked out from UnitPrice, because the line's own gross is now 0.
    /// </summary>
    public decimal Amount { get; set; }

    public string Reason { get; set; } = "";

    public string Note { get; set; }

    public required Guid RequestedByUserId { get; set; }

    /// <summary>
    /// The one accountable for the gift, as with voids.
    /// </summary>
    public required Guid ApprovedByUserId { get; set; }

    public required Guid TerminalId { get; set; }
    public required DateTimeOffset At { get; set; }

    /// <summary>
    /// Null when no approval request came before the gift.
    /// </summary>
    public Guid? ApprovalRequestId { get; set; }
}
