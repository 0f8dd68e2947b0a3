using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>What a waiter is asking a manager's or a cashier's consent for. Types, not role checks,
/// because an approval is granted in the moment and about one thing.</summary>
public enum ApprovalKind
{
    /// <summary>Take a line off a ticket. <see cref="ApprovalRequest.OrderLineId"/> names it.</summary>
    Void,

    /// <summary>A discount. <see cref="ApprovalRequest.Amount"/> is the value knocked off.</summary>
    Discount,

    Gift, PriceChange, Reprint, Move, Merge
}

/// <summary>
/// Only Pending can be answered; IsPending is the check for whether a decision is still open.
/// </summary>
public enum ApprovalStatus
{
    /// <summary>Sent, and nobody has answered.</summary>
    Pending,

    /// <summary>Approved.</summary>
    Approved,

    /// <summary>Rejected by a manager.</summary>
    Rejected,

    /// <summary>Withdrawn by whoever asked.</summary>
    Cancelled,

    /// <summary>Nobody answered before their time ran out.</summary>
    Expired
}

/// <summary>What was asked, still waiting on somebody, on this till or another.</summary>
public class ApprovalRequest : VersionedEntity, ITrainingData
{
    /// <summary>Whether this was asked on a ticket in training.</summary>
    public bool IsTraining { get; set; }

    public const int MaxNoteLength = 200;

    /// <summary>
    /// Kind decides which of OrderLineId and Amount carry meaning.
    /// </summary>
    public required ApprovalKind Kind { get; set; }
    public required Guid TicketId { get; set; }
    public Guid? OrderLineId { get; set; }
    public decimal? Amount { get; set; }
    public string Reason { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object so the field always parses.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";
    public required string Summary { get; set; } = "";

    /// <summary>Who asked, and from where.</summary>
    public required Guid RequestedByUserId { get; set; }
    public required Guid TerminalId { get; set; }
    public required DateTimeOffset RequestedAt { get; set; }

    /// <summary>Named by whoever asked for it: the person they would like to decide it.</summary>
    public Guid? PreferredApproverId { get; set; }

    public ApprovalStatus Status { get; set; } = ApprovalStatus.Pending;
    /// <summary>
    /// Left null while Pending.
    /// </summary>
    public Guid? DecidedByUserId { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public string DecisionNote { get; set; }

    /// <summary>The shift that was running when this was asked.</summary>
    public required Guid WorkPeriodId { get; set; }

    /// <summary>
    /// Expired and Rejected both count as no longer pending.
    /// </summary>
    public bool IsPending => Status == ApprovalStatus.Pending;
}
