using Jalnovo.Application.Events;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
///     A monotonic version stamped onto every table event. The browser uses it to ignore a
///     snapshot that has been overtaken. One value keeps every event lined up across
///     changes and locks.
/// </summary>
public sealed class TableMapVersion
{
    /// <summary>
    /// Starts at zero on each process start, so versions rise only within one running instance.
    /// </summary>
    private long _value;

    /// <summary>The version a client that has seen everything holds.</summary>
    public long Current => Interlocked.Read(ref _value);

    /// <summary>The version after a change.</summary>
    public long Next() => Interlocked.Increment(ref _value);
}

/// <summary>
///     The one place a ticket change is said on the bus. Every handler that can move a
///     ticket ends here, so the map cannot go stale because one of them forgot to speak.
/// </summary>
public sealed class TicketEvents(IPosEvents events, TableMapVersion version)
{
    /// <summary>The bus, for the rare event carrying neither a ticket nor a lock.</summary>
    public IPosEvents Events => events;

    /// <summary>Someone added lines or took a payment: fetch what they changed.</summary>
    public Task Changed(Ticket ticket, Guid? tableId, CancellationToken ct) =>
        events.Publish("ticket.changed",
            new
            {
                TicketId = ticket.Id, TableId = tableId, Status = ticket.Status.ToString(),
                Version = version.Next()
            }, ct);

    /// <summary>
    ///     Someone took or released the edit lock, on any terminal. Also sent to the
    ///     device that did it: it learns what it now holds from the HTTP response, and the
    ///     event is what tells every other tablet to say "this ticket has moved".
    /// </summary>
    public Task Lock(Guid ticketId, Guid? tableId, LockHolder? holder, CancellationToken ct) =>
        events.Publish("ticket.lock",
            new
            {
                TicketId = ticketId, TableId = tableId, TerminalId = holder?.TerminalId,
                TerminalName = holder?.TerminalName, UserName = holder?.UserName,
                Version = version.Next()
            }, ct);

    /// <summary>Tables were added, moved, renamed or removed: the whole floor plan moved.</summary>
    public Task TablesChanged(CancellationToken ct) =>
        events.Publish("tables.changed", new { Version = version.Next() }, ct);
}
