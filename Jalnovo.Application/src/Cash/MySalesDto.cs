/*
 * Immutable records carry a sales summary: a name, an optional period start, a total with its
 * cash, Mpesa and card parts, a ticket count, open bills and individual sale lines.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Cash;

/// <summary>
/// Each line points to its ticket by both id and number.
/// </summary>
public sealed record MySalesLineDto(
    System.Guid TicketId, long TicketNumber, System.DateTimeOffset At,
    string Name, string Options, decimal Quantity, decimal Amount, bool Voided, bool Gift);

public sealed record MyOpenBillDto(
    System.Guid Id, long Number, string Where, decimal Total);

public sealed record MySalesDto(
    string Name, System.DateTimeOffset? PeriodOpenedAt,
    decimal Total, int Tickets, decimal Cash, decimal Mpesa, decimal Card,
    IReadOnlyList<MyOpenBillDto> OpenBills,
    IReadOnlyList<MySalesLineDto> Lines);
