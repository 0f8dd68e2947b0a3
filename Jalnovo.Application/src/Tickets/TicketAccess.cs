using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Whose tickets a person may look at, and whose a person may change.
///
/// The two are the same permission: <c>ticket.others</c> gates both.
/// </summary>
public sealed class TicketAccess(IJalnovoDb db, IPermissionService permissions)
{
    /// <summary>May this person see tickets that are not their own?</summary>
    public async Task<bool> AnyTicket(SessionUser user, CancellationToken ct) =>
        await permissions.Check(user, "ticket.others", ct) == PermissionValue.Allowed;

    /// <summary>
    /// Should tickets the person cannot touch be left off their listing at
    /// all? True when another waiter's work is hidden rather than shown
    /// greyed out.
    /// </summary>
    public async Task<bool> OthersHidden(SessionUser user, CancellationToken ct) =>
        !(await PosSettings.Load(db, ct)).ShowOthersTickets && !await AnyTicket(user, ct);

    /// <summary>
    /// May this person change this ticket?
    /// </summary>
    public async Task<bool> MayChange(SessionUser user, Ticket ticket, CancellationToken ct)
        => ticket.OpenedByUserId == user.UserId || await AnyTicket(user, ct);

    public async Task EnsureMayChange(SessionUser user, Ticket ticket, CancellationToken ct)
    {
        // Someone who may not change the ticket still gets the owner's name, so they know whom to
        // ask.
        if (await MayChange(user, ticket, ct)) return;
        var owner = await OwnerName(ticket, ct);
        throw new ForbiddenException(
            $"#{ticket.Number} is {owner}'s ticket. You can view it but not change it.",
            "ticket_not_yours");
    }

    /// <summary>
    /// Taking a table that another waiter's open ticket is on would hand
    /// their guests over. <paramref name="exceptTicketId"/> is a ticket left
    /// out of the check.
    /// </summary>
    public async Task EnsureTableFree(
        SessionUser user, Guid tableId, string tableName, Guid? exceptTicketId,
        CancellationToken ct)
    {
        // Only open tickets of other waiters count; the person's own tickets never block them.
        // Comparing a Guid with a null exceptTicketId leaves every ticket in, so null means
        // nothing is excluded.
        var owner = await db.Tickets.AsNoTracking()
            .Where(k => k.TableId == tableId && k.Status == TicketStatus.Open
                && k.OpenedByUserId != user.UserId && k.Id != exceptTicketId)
            .Select(k => db.Users.Where(u => u.Id == k.OpenedByUserId)
                .Select(u => u.Name).FirstOrDefault())
            .FirstOrDefaultAsync(ct);
        if (owner is null) return;
        // The table check runs first so the permission lookup happens only when the table is
        // actually taken.
        if (await AnyTicket(user, ct)) return;

        throw new ForbiddenException($"{tableName} is {owner}'s table. Ask {owner} or a supervisor.", "table_taken");
    }

    /// <summary>
    /// Falls back to a generic wording when the opener's user row is not found, so the message
    /// never shows a blank name.
    /// </summary>
    public async Task<string> OwnerName(Ticket ticket, CancellationToken ct) =>
        await db.Users.AsNoTracking().Where(u => u.Id == ticket.OpenedByUserId)
            .Select(u => u.Name).FirstOrDefaultAsync(ct) ?? "another waiter";
}

/// <summary>
/// Looks up a user's name by id.
/// </summary>
public static class Users
{
    /// <summary>
    /// Returns "?" rather than null when no user has this id, so callers can put the result
    /// straight into text.
    /// </summary>
    public static async Task<string> Name(IJalnovoDb db, Guid id, CancellationToken ct) =>
        await db.Users.AsNoTracking().Where(u => u.Id == id)
            .Select(u => u.Name).FirstOrDefaultAsync(ct) ?? "?";
}
