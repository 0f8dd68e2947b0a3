using Jalnovo.Application.Common;

namespace Jalnovo.Application.Day;

/// <summary>
/// Paid can be below Total; Where and Waiter are display text for the client.
/// </summary>
public sealed record OpenTicketDto(Guid Id, long Number, string Where, string Waiter, decimal Total, decimal Paid);

public sealed record OpenShiftDto(Guid Id, string Cashier, string Terminal, DateTimeOffset OpenedAt);

public sealed record PendingRequestSummary(Guid Id, string Summary, string RequestedBy);

public sealed record DayBlockersDto(
    IReadOnlyList<OpenTicketDto> OpenTickets,
    IReadOnlyList<OpenShiftDto> OpenShifts,
    IReadOnlyList<PendingRequestSummary> PendingRequests)
{
    /// <summary>
    /// Pending requests are reported but do not block the close; only open tickets or open shifts
    /// do.
    /// </summary>
    public bool Blocked => OpenTickets.Count > 0 || OpenShifts.Count > 0;
}

/// <summary>
/// Raised when close is attempted over open tickets. The exception carries the tickets
/// themselves (<see cref="ConflictException.Code"/> <c>open_tickets</c>), so a client can jump
/// the manager straight to the blocking bill rather than teach them what "open" means and
/// leave them to hunt for it.
/// </summary>
public sealed class OpenTicketsException : ConflictException
{
    /// <summary>
    /// Shifts are optional so a caller can report tickets alone.
    /// </summary>
    public OpenTicketsException(string message, IReadOnlyList<OpenTicketDto> tickets,
        IReadOnlyList<OpenShiftDto>? shifts = null)
        : base(message, "open_tickets")
    {
        Tickets = tickets;
        // A null shift list becomes empty, so clients never need to check Shifts for null.
        Shifts = shifts ?? [];
    }

    public IReadOnlyList<OpenTicketDto> Tickets { get; }
    public IReadOnlyList<OpenShiftDto> Shifts { get; }
}
