using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>Opens a ticket for change, after the lock and the permission check.</summary>
public sealed class TicketEditing(IJalnovoDb db, ICurrentSession session,
    ITicketDatabase tickets, TicketLocks locks, TicketAccess access)
{
    /// <summary>What "this ticket isn't open on this terminal any more" is coded.</summary>
    public const string NotLockedCode = "ticket_not_locked";

    /// <summary>Loads the ticket below the lock and says who may change it.</summary>
    public async Task<EditableTicket> Open(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        var terminalId = user.TerminalId
                         ?? throw new ForbiddenException("Tickets are changed on a terminal.",
                             "terminal_required");

        // The transaction opens before the row lock so the lock lasts until the caller commits or
        // disposes the returned ticket.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            // Rows are locked before the read, so the ticket loaded below cannot change under us
            // until the transaction ends.
            await tickets.LockRows([id], ct);

            var ticket = await db.Tickets
                             .Include(k => k.Lines)
                             .Include(k => k.Table)
                             .Include(k => k.Payments)
                             .FirstOrDefaultAsync(k => k.Id == id, ct)
                         ?? throw new NotFoundException("Ticket not found.");
            if (!ticket.IsOpen) throw new DomainException($"#{ticket.Number} is no longer open.");

            await access.EnsureMayChange(user, ticket, ct);

            // The holder is checked after the permission check, so a waiter without rights learns
            // that first rather than who holds it.
            var holder = await locks.Holder(ticket, ct);
            if (holder is null)
                // Still open, but nobody is holding it: ask for it to be opened again.
                throw new ConflictException(
                    "This ticket isn't open on this terminal any more. Open it again from the tables.",
                    NotLockedCode);
            if (holder.TerminalId != terminalId)
                throw new ConflictException(holder.ReadOnlyMessage, "ticket_locked");

            return new EditableTicket(ticket, user, terminalId, tx);
        }
        catch
        {
            // On any failure the transaction is ended here; on success the caller owns it through
            // the returned ticket.
            await tx.DisposeAsync();
            throw;
        }
    }
}
