using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>Who holds a ticket's edit lock, with the names shown to everyone else.</summary>
public sealed record LockHolder(Guid TerminalId, string TerminalName, Guid UserId, string UserName)
{
    /// <summary>What another terminal is told when it opens the ticket.</summary>
    public string ReadOnlyMessage =>
        $"{UserName} has this ticket open on {TerminalName}. You can view it but not change it.";
}

/// <summary>Reads the edit locks on tickets: a lock counts while it has not lapsed and its session is live.</summary>
public sealed class TicketLocks(IJalnovoDb db, TimeProvider clock)
{
    /// <summary>The live holder of <paramref name="ticket"/>'s lock, or null when nobody holds it.</summary>
    public async Task<LockHolder?> Holder(Ticket ticket, CancellationToken ct)
    {
        if (ticket.LockAt(clock.GetUtcNow()) is not { } held) return null;
        // A lock whose session has ended is left over from a logout and holds nothing.
        if (!await db.UserSessions.AnyAsync(s => s.Id == held.SessionId && s.EndedAt == null, ct)) return null;
        var terminal = await db.Terminals.Where(t => t.Id == held.TerminalId).Select(t => t.Name).FirstOrDefaultAsync(ct);
        var user = await db.Users.Where(u => u.Id == held.UserId).Select(u => u.Name).FirstOrDefaultAsync(ct);
        return new LockHolder(held.TerminalId, terminal ?? "another terminal", held.UserId, user ?? "someone");
    }

    /// <summary>Refuses when any of <paramref name="tickets"/> is held by a terminal other than <paramref name="terminalId"/>.</summary>
    public async Task EnsureFreeFor(IEnumerable<Ticket> tickets, Guid? terminalId, CancellationToken ct)
    {
        foreach (var ticket in tickets)
            if (await Holder(ticket, ct) is { } holder && holder.TerminalId != terminalId)
                throw new ConflictException($"#{ticket.Number}: {holder.ReadOnlyMessage}", "ticket_locked");
    }
}

/// <summary>How long a table has sat without activity.</summary>
public static class TableIdle
{
    /// <summary>Whole minutes since the table's latest activity, once that reaches <paramref name="limit"/>; null before.</summary>
    public static int? Minutes(IEnumerable<DateTimeOffset> lastActivityAt, DateTimeOffset now, TimeSpan limit)
    {
        var idle = now - lastActivityAt.Max();
        return idle >= limit ? (int)idle.TotalMinutes : null;
    }
}
