/*
 * Records one discount change on a ticket as a flat row. It holds the new kind, value and amount
 * beside the previous kind and value, the requesting and approving users, the terminal, the time,
 * and an optional approval request link.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>One discount applied (or changed) on a ticket — who approved it, who asked, why.</summary>
public class DiscountLog : Entity, ITrainingData
{
    public bool IsTraining { get; set; }

    public Guid TicketId { get; set; }
    public DiscountKind? Kind { get; set; }
    public decimal Value { get; set; }
    public decimal Amount { get; set; }
    public DiscountKind? OldKind { get; set; }
    public decimal OldValue { get; set; }

    public string? Reason { get; set; }
    public string? Note { get; set; }

    public Guid RequestedByUserId { get; set; }
    public Guid ApprovedByUserId { get; set; }
    public Guid TerminalId { get; set; }
    public DateTimeOffset At { get; set; }
    public Guid? ApprovalRequestId { get; set; }
}
