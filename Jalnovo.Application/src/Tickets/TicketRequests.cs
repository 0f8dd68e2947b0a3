/*
 * Inbound payloads for starting, moving and merging tickets. StartTicketRequest nests
 * NewLineRequest items, and each item names a menu item with a decimal quantity plus optional
 * option ids and a note.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Tickets;

public sealed record NewLineRequest(
    Guid MenuItemId,
    decimal Quantity,
    IReadOnlyList<Guid>? OptionIds = null,
    string? Note = null);

public sealed record StartTicketRequest(
    Guid? TableId,
    string? CustomerName,
    IReadOnlyList<NewLineRequest> Lines,
    string? Note = null);

public sealed record MoveTicketRequest(Guid ToTableId);

public sealed record MergeTicketsRequest(
    IReadOnlyList<Guid> TicketIds,
    Guid IntoTicketId);
