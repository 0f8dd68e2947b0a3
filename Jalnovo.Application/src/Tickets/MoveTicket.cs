/*
 * Moves an open ticket to another active table inside one database transaction and reports the
 * move afterwards. Execute runs the steps in a fixed order: lock the ticket row, load, validate
 * the target, check access and pending move requests, require the move permission, apply, save and
 * commit. Only then are realtime events sent for both tables and a summary returned. Load, Check,
 * EnsureAllowed, Apply and Announce are public and can be called on their own, but Execute relies
 * on them running inside its transaction.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Moves a ticket to another free table, under the <c>ticket.move</c> permission. The move is reported as a
/// realtime event for both tables and audited.
/// </summary>
public sealed class MoveTicket(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ITicketDatabase tickets,
    TicketLocks locks,
    TicketAccess access,
    IAuditLog audit,
    TicketEvents events,
    TimeProvider clock)
{
    private readonly IJalnovoDb _db = db;
    private readonly ICurrentSession _session = session;
    private readonly IPermissionService _permissions = permissions;
    private readonly IApprovalTokenSource _approval = approval;
    private readonly ITicketDatabase _tickets = tickets;
    private readonly TicketLocks _locks = locks;
    private readonly TicketAccess _access = access;
    private readonly IAuditLog _audit = audit;
    private readonly TicketEvents _events = events;
    private readonly TimeProvider _clock = clock;

    public async Task<TicketSummaryDto> Execute(Guid id, MoveTicketRequest request, CancellationToken ct)
    {
        var user = _session.RequireUser();

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // Row locking comes before Load, so the ticket is read and validated only after this call,
        // within the same transaction.
        await _tickets.LockRows([id], ct);
        var ticket = await Load(id, ct);
        // Check returns the target table that the access check and Apply go on to use.
        var to = await Check(ticket, request, user.TerminalId, ct);
        await EnsureAllowed(user, ticket, to, ct);
        // Fails if a move request for this ticket is still pending.
        await PendingRequests.EnsureNone(_db, ticket.Id, null, ApprovalKind.Move, null, ct);

        // The permission check runs after the state checks, so a closed ticket or a bad table
        // fails with a domain error whatever the approval token holds. Any approver it reports
        // goes into the audit record.
        var approved = await _permissions.Require(user, "ticket.move", _approval.ApprovalToken, ct);
        var from = Apply(ticket, to, user.UserId, user.TerminalId, approved.ApprovedByUserId);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Events go out only after the commit, so a failed save or commit announces nothing.
        await Announce(ticket, from, ct);
        return Summary(ticket, user);
    }

    /// <summary>
    /// First checks that the user may change this ticket, then that the target table is free. The
    /// ticket's own id is passed so that it doesn't count as occupying a table.
    /// </summary>
    public async Task EnsureAllowed(SessionUser user, Ticket ticket, DiningTable to, CancellationToken ct)
    {
        await _access.EnsureMayChange(user, ticket, ct);
        await _access.EnsureTableFree(user, to.Id, to.Name, ticket.Id, ct);
    }

    public async Task<Ticket> Load(Guid id, CancellationToken ct) =>
        await _db.Tickets.Include(k => k.Table).Include(k => k.Lines).FirstOrDefaultAsync(k => k.Id == id, ct)
        ?? throw new NotFoundException("Ticket not found.");

    /// <summary>
    /// The table is rejected if it is missing or inactive, or if its area is inactive or not
    /// loaded. Moving to the ticket's current table is also rejected. Last, the ticket must not be
    /// locked by another terminal.
    /// </summary>
    public async Task<DiningTable> Check(Ticket ticket, MoveTicketRequest request, Guid? terminalId, CancellationToken ct)
    {
        if (!ticket.IsOpen)
            throw new Domain.Common.DomainException($"#{ticket.Number} is not open.");

        var to = await _db.Tables.Include(t => t.Area).FirstOrDefaultAsync(t => t.Id == request.ToTableId, ct);
        if (to is null || !to.Active || to.Area?.Active != true)
            throw new Domain.Common.DomainException("That table is not in use.");

        if (to.Id == ticket.TableId)
            throw new Domain.Common.DomainException($"#{ticket.Number} is already on {to.Name}.");

        await _locks.EnsureFreeFor([ticket], terminalId, ct);
        return to;
    }

    /// <summary>
    /// Puts the ticket on its new table and returns the one it left. The lock is left where it is, so moving
    /// doesn't hand it from one terminal to another.
    /// </summary>
    public DiningTable? Apply(Ticket ticket, DiningTable to, Guid userId, Guid? terminalId, Guid? approvedBy)
    {
        // From is null for a counter ticket, and the audit record then shows a null table.
        var from = ticket.Table;

        ticket.TableId = to.Id;
        ticket.Table = to;
        ticket.Touch(_clock.GetUtcNow());

        _audit.Write(new AuditRecord(
            "ticket.moved", "Ticket", ticket.Id.ToString(),
            new { ticket.Number, Table = from?.Name },
            new { ticket.Number, Table = to.Name },
            approvedBy, userId, terminalId));

        return from;
    }

    public async Task Announce(Ticket ticket, DiningTable? from, CancellationToken ct)
    {
        // The table the ticket just left is announced too, so it shows as free.
        await _events.Changed(ticket, from?.Id, ct);
        await _events.Changed(ticket, ticket.TableId, ct);
    }

    /// <summary>
    /// The last argument is true only when the calling user opened the ticket.
    /// </summary>
    internal static TicketSummaryDto Summary(Ticket ticket, SessionUser user) =>
        new(ticket.Id, ticket.Number, ticket.TableId, ticket.CustomerName, ticket.OpenedByUserId,
            "", ticket.Total, ticket.OpenedAt, ticket.LastActivityAt, ticket.OpenedByUserId == user.UserId);
}
