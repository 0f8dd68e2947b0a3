
namespace Jalnovo.Application.Approvals;

/// <summary>One approval ask, enriched for whoever holds the queue. <c>SentToMe</c> tells whether the ask names the caller as its
/// <c>PreferredApproverId</c>. <c>Mine</c> means this is <i>your own</i> ask; <c>CanDecide</c> is whether the caller may act on it.
/// The audit columns (<c>DecidedBy</c>, <c>DecidedAt</c>, <c>DecisionNote</c>) are filled only on a decided ask.</summary>
/// <param name="WasPoured">Whether the open was against a real pour; <c>null</c> when not known.</param>
public sealed record ApprovalRequestDto(Guid Id, string Kind, string Status, Guid TicketId, long TicketNumber, string Where, Guid? LineId,
    string? Summary, decimal? Amount, string Reason, Guid RequestedById, string RequestedBy, string Terminal, DateTimeOffset RequestedAt,
    Guid? PreferredApproverId, bool SentToMe, bool Mine, bool CanDecide, string? DecidedBy, DateTimeOffset? DecidedAt, string? DecisionNote,
    bool? WasPoured = null);

/// <summary>Someone who may approve, for the Requests queues' "ask a specific server" picker. <c>Role</c> is the human word for how they work,
/// shown beside the name; <c>Terminal</c> is the register they are signed in to right now, or null when they are not on shift.</summary>
public sealed record ApproverDto(Guid UserId, string Name, string Role, string? Terminal);
