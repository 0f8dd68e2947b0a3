using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Reports;

/// <summary>One debit-or-credit line of a ticket's posted journal entry.</summary>
/// <param name="Code">Account code, e.g. "1010".</param>
/// <param name="Account">Human-readable account name.</param>
/// <param name="Debit">Debit amount; zero on credit lines.</param>
/// <param name="Credit">Credit amount; zero on debit lines.</param>
public sealed record TicketJournalLineDto(string Code, string Account, decimal Debit, decimal Credit);

/// <summary>A ticket's posted journal entry.</summary>
/// <param name="Id">Posted entry id.</param>
/// <param name="BusinessDate">Operational day the entry was posted under.</param>
/// <param name="At">Posting instant.</param>
/// <param name="Memo">Posting memo / narration.</param>
/// <param name="Lines">The lines (debits and credits).</param>
public sealed record TicketJournalEntryDto(
    Guid Id,
    DateOnly? BusinessDate,
    DateTimeOffset At,
    string Memo,
    IReadOnlyList<TicketJournalLineDto> Lines);

/// <summary>
/// One event on the ticket's unified timeline.
/// </summary>
/// <param name="At">When it happened.</param>
/// <param name="Kind">The event kind.</param>
/// <param name="Text">One-line caption.</param>
/// <param name="By">Who, when known, or null.</param>
/// <param name="Ref">Short reference, when the event has one.</param>
public sealed record TimelineEventDto(
    DateTimeOffset At,
    string Kind,
    string Text,
    string? By,
    string? Ref);

/// <summary>
/// The complete audit report for one ticket: the header, all lines, the print log, the payment,
/// approval and movement streams, the journal entries and the timeline.
/// </summary>
public sealed record TicketReportDto(
    TicketHeaderDto Ticket,
    IReadOnlyList<TicketLineDto> Lines,
    IReadOnlyList<TicketPrintDto> Prints,
    IReadOnlyList<TicketPaymentDto> Payments,
    IReadOnlyList<TicketApprovalDto> Approvals,
    IReadOnlyList<TicketMovementDto> Movements,
    IReadOnlyList<TicketJournalEntryDto> Journal,
    IReadOnlyList<TimelineEventDto> Timeline);
