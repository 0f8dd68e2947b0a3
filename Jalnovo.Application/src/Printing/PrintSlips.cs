/*
 * Immutable records holding what a bill, dispense or void slip prints; they carry data only, with
 * no logic. A bill slip embeds the business details, and a dispense slip splits its lines into
 * waiter groups.
 */
namespace Jalnovo.Application.Printing;

public sealed record BusinessInfo(string Name, string? Address = null, string? Phone = null, string? Footer = null);

/// <summary>
/// Corrected and DiscountLabel may be omitted, defaulting to false and null.
/// </summary>
public sealed record BillSlip(
    BusinessInfo Business,
    int BillNumber,
    long TicketNumber,
    bool Reprint,
    string? Where,
    string? Waiter,
    string? Terminal,
    DateTimeOffset At,
    IReadOnlyList<SlipLine> Lines,
    bool Corrected = false,
    string? DiscountLabel = null);

/// One waiter's pickup for a ticket.
public sealed record DispenseGroup(string Waiter, IReadOnlyList<SlipLine> Lines);

public sealed record DispenseSlip(
    string Header,
    string Where,
    long TicketNumber,
    DateTimeOffset At,
    IReadOnlyList<DispenseGroup> Groups,
    string? TicketNote = null);

/// <summary>
/// Every field is required; none is nullable or defaulted.
/// </summary>
public sealed record VoidSlip(
    string Header,
    string Where,
    long TicketNumber,
    DateTimeOffset At,
    IReadOnlyList<SlipLine> Lines,
    string Reason,
    string RequestedBy,
    string ApprovedBy);
