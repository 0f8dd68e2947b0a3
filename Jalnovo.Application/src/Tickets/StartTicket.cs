/*
 * Opens a new ticket for the calling user, who must be on a terminal with a session, and saves it
 * with its lines in one SaveChanges. The order of checks is permission, open day, at least one
 * line, a free and active table if one is given, then customer name length. Each line is priced
 * with the terminal's pricer, the terminal's lock is taken, and the number is assigned just before
 * the ticket is added. After saving, one change event is sent and the full ticket detail is
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Opens a ticket, at a table or on the counter (a <c>null</c> table). Lines are priced and timed here, the lock
/// is taken on the opening terminal, and the ticket gets its next number before it is saved.
/// </summary>
public sealed class StartTicket(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ITicketDatabase tickets,
    MenuPricing pricing,
    TicketAccess access,
    TicketEvents events,
    TimeProvider clock)
{
    private readonly IJalnovoDb _db = db;
    private readonly ICurrentSession _session = session;
    private readonly IPermissionService _permissions = permissions;
    private readonly IApprovalTokenSource _approval = approval;
    private readonly ITicketDatabase _tickets = tickets;
    private readonly MenuPricing _pricing = pricing;
    private readonly TicketAccess _access = access;
    private readonly TicketEvents _events = events;
    private readonly TimeProvider _clock = clock;

    public async Task<TicketDetailDto> Execute(StartTicketRequest request, CancellationToken ct)
    {
        var user = _session.RequireUser();
        if (user.TerminalId is not { } terminalId || user.SessionId is not { } sessionId)
            // A ticket is owned and locked by a device, so one can't be opened outside a session.
            throw new ForbiddenException("Tickets are opened on a terminal.", "terminal_required");

        await _permissions.Require(user, "order.add", _approval.ApprovalToken, ct);

        var day = await WorkPeriods.Current(_db, ct)
            ?? throw new Domain.Common.DomainException("The day isn't open yet. A supervisor must open it first.", "day_closed");

        // A null list and an empty list are both rejected.
        if (request.Lines is not { Count: > 0 })
            throw new Domain.Common.DomainException("A ticket needs at least one line.");

        DiningTable? table = null;
        if (request.TableId is { } tableId)
        {
            table = await _db.Tables.Include(t => t.Area).FirstOrDefaultAsync(t => t.Id == tableId, ct);
            if (table is null || !table.Active || table.Area?.Active != true)
                throw new Domain.Common.DomainException("That table is not in use.");

            // A null ticket id means no existing ticket is excluded when the table is checked for
            // occupancy.
            await _access.EnsureTableFree(user, table.Id, table.Name, null, ct);
        }

        var customer = request.CustomerName?.Trim();
        // Length is checked after trimming. A name of only spaces trims to an empty string and is
        // then stored as null.
        if (customer is { Length: > Ticket.MaxCustomerNameLength })
            throw new Domain.Common.DomainException($"The customer name can be at most {Ticket.MaxCustomerNameLength} characters.");

        // FirstAsync throws if the session's terminal row is missing. Its name is used for the
        // lock holder in the result.
        var terminal = await _db.Terminals.AsNoTracking().FirstAsync(t => t.Id == terminalId, ct);
        var pricer = await _pricing.For(terminalId, ct);
        var now = _clock.GetUtcNow();

        var ticket = new Ticket
        {
            // Drawn last, below.
            Number = 0,
            TableId = table?.Id,
            CustomerName = string.IsNullOrEmpty(customer) ? null : customer,
            OpenedByUserId = user.UserId,
            OpenedAt = now,
            TerminalId = terminalId,
            WorkPeriodId = day.Id,
            LastActivityAt = now,
            Note = request.Note?.Trim() ?? ""
        };

        foreach (var line in request.Lines)
        {
            var item = await pricer.Price(line.MenuItemId, line.OptionIds, ct);
            // Every line is stamped with the same now, user and terminal as the ticket.
            TicketLines.Add(ticket, item, line.Quantity, TicketLines.CleanNote(line.Note), user.UserId, terminalId, now);
        }

        ticket.TakeLock(terminalId, user.UserId, sessionId, now);
        // The number is taken only after every line has been priced and the lock taken, so a
        // pricing failure exits before a number is drawn.
        ticket.Number = await _tickets.NextNumber(ct);

        _db.Tickets.Add(ticket);
        await _db.SaveChangesAsync(ct);

        // For a counter ticket TableId is null, so the event carries no table.
        await _events.Changed(ticket, ticket.TableId, ct);
        return await TicketDetails.Build(_db, ticket, new LockHolder(terminalId, terminal.Name, user.UserId, user.Name), ct, user.UserId);
    }
}
