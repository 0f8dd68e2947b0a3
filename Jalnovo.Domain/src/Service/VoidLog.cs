using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>An audit row for a line taken off a ticket with a manager's approval.</summary>
public class VoidLog : Entity, ITrainingData
{
    /// <summary>Whether this belongs to a ticket in training rather than real service.</summary>
    public bool IsTraining { get; set; }

    /// <summary>
    /// The longest Reason allowed.
    /// </summary>
    public const int MaxReasonLength = 200;

    public required Guid TicketId { get; set; }

    /// <summary>
    /// The line stays on the ticket; this row keeps the figures as they were when it was voided.
    /// </summary>
    public required Guid OrderLineId { get; set; }
    public Guid? MenuItemId { get; set; }

    /// <summary>The item's name as it was at the time.</summary>
    public string ItemName { get; set; } = "";

    /// <summary>
    /// Copied from the line at the time, so a later change to the line leaves the record as it was.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }

    /// <summary>The amount taken off the ticket: what the line was worth at the time it was taken off.</summary>
    public decimal Amount { get; set; }

    public string Reason { get; set; } = "";
    public string Note { get; set; }

    /// <summary>Whether anything was actually made that had to be given back.</summary>
    public bool WasPoured { get; set; }

    /// <summary>The waiter who asked.</summary>
    public required Guid RequestedByUserId { get; set; }

    /// <summary>The manager whose PIN gave it: the one accountable.</summary>
    public required Guid ApprovedByUserId { get; set; }

    public required Guid TerminalId { get; set; }
    public required DateTimeOffset At { get; set; }

    /// <summary>The approval request this came from, if any.</summary>
    public Guid? ApprovalRequestId { get; set; }
}
