using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Events;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Auditing;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>A waiter asks for something; it waits until a supervisor decides.</summary>
public sealed class CreateApprovalRequest(

    IJalnovoDb db,
        ICurrentSession session,
    IPermissionService permissions,
    ITicketDatabase tickets,
    ApprovalActions actions,
        Approvers approvers,
    TicketAccess access,
        IAuditLog audit,
    IPosEvents events,
        TicketEvents ticketEvents,
    TimeProvider clock)
{
    /// <summary>
    /// Creates a pending approval request and returns it as the requester sees it. Every check runs
    /// before anything is written; a thrown exception leaves no request behind.
    /// </summary>
    public async Task<ApprovalRequestDto> Execute(CreateApprovalRequestDto dto, CancellationToken ct)
    {
        var user = session.RequireUser();
        // Only a session bound to a terminal may ask; the terminal is stored on the request and
        // passed to the action check.
        if (user.TerminalId is not { } terminalId)
        {
            throw new ForbiddenException("Requests are sent from a terminal.", "terminal_required");
        }

        // Requests are a setting.
        var settings = await PosSettings.Load(db, ct);
        if (!settings.ApprovalsFromOwnCounter)
        {
            throw new ForbiddenException("Requests are switched off. Ask a supervisor to enter their PIN here.", "requests_off");
        }

        // It asks for the thing itself, not for approving: checked against the permission
        // that would let this person do it themselves.
        var permission = ApprovalKinds.Permission(dto.Kind);
        switch (await permissions.Check(user, permission, ct))
        {
            case PermissionValue.NotAllowed:
                throw new PermissionDeniedException(permission);
            // Allowed means the user already holds the permission, so a request would be
            // pointless and is refused.
            case PermissionValue.Allowed:
                throw new ConflictException("You can do this yourself; no approval is needed.", "approval_not_needed");
        }

        // A chosen person has to be able to decide it; otherwise the request sits with no
        // one who can answer it.
        if (dto.PreferredApproverId is { } preferred
            && !await approvers.CanDecide(preferred, dto.Kind, user.UserId, ct))
        {
            throw new DomainException("That person can't approve this. Choose someone else.");
        }

        // A missing payload is stored as "{}", so the later steps that parse the payload always
        // get a JSON object.
        var payloadJson = dto.Payload.ValueKind != System.Text.Json.JsonValueKind.Undefined ? dto.Payload.GetRawText() : "{}";

        // The request belongs to the period that is open now.
        var period = await WorkPeriods.Current(db, ct)
            ?? throw new DomainException("The day isn't open.");

        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // Lock every bill this involves and make sure each one may be changed.
        var ticketIds = ApprovalActions.TicketIds(dto.Kind, dto.TicketId, payloadJson);
        // Rows are locked inside the transaction before they are read, so the access checks and
        // the duplicate check see bills that cannot change until commit.
        await tickets.LockRows(ticketIds, ct);

        // Only bills that exist are checked; an id with no bill is passed over here.
        var known = await db.Tickets.AsNoTracking().Where(k => ticketIds.Contains(k.Id)).ToListAsync(ct);
        foreach (var one in known)
        {
            await access.EnsureMayChange(user, one, ct);
        }

        // Move-to-table names its destination in the payload; that table has to be free now.
        if (dto.Kind == ApprovalKind.Move
            && ApprovalActions.Payload<MoveTicketRequest>(payloadJson) is { } move
            && await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == move.ToTableId, ct) is { } destination)
        {
            // The destination check runs only when the payload parses and the table exists;
            // otherwise it is skipped.
            await access.EnsureTableFree(user, destination.Id, destination.Name, dto.TicketId, ct);
        }

        var summary = await actions.Check(dto.Kind, dto.TicketId, dto.LineId, payloadJson, terminalId, ct);
        // Uses the line id that Check resolved, not the raw one from the request, so duplicates
        // are matched on the same line.
        await PendingRequests.EnsureNone(db, dto.TicketId, summary.LineId, dto.Kind, null, ct);
        var now = clock.GetUtcNow();

        var entity = new ApprovalRequest
        {
            Kind = dto.Kind,
            TicketId = dto.TicketId,
            OrderLineId = summary.LineId,
            PayloadJson = payloadJson,
            Summary = summary.Text,
            Amount = summary.Amount,
            Reason = summary.Reason,
            RequestedByUserId = user.UserId,
            TerminalId = terminalId,
            RequestedAt = now,
            PreferredApproverId = dto.PreferredApproverId,
            WorkPeriodId = period.Id,
        };
        db.ApprovalRequests.Add(entity);
        // The audit record joins the same save, so it is written together with the request.
        audit.Write(new AuditRecord(
            "approval.requested",
            "ApprovalRequest",
            entity.Id.ToString(),
            null,
            new { kind = dto.Kind.ToString(), entity.Summary, entity.Amount, entity.Reason, ticket_id = dto.TicketId, dto.PreferredApproverId }));

        await db.SaveChangesAsync(ct);
        // Screens are told only after commit, so they never learn of a request that was rolled
        // back.
        await transaction.CommitAsync(ct);

        // Tell the screens about the new request.
        await events.Publish("approval.requested",
            new { id = entity.Id, kind = entity.Kind.ToString(), ticket_id = entity.TicketId, user_name = user.Name, entity.Summary, entity.PreferredApproverId },
            ct);

        // The bill is read again after commit so that screens showing the bill or its table
        // refresh.
        var ticket = await db.Tickets.AsNoTracking().FirstAsync(k => k.Id == dto.TicketId, ct);
        await ticketEvents.Changed(ticket, ticket.TableId, ct);

        // The result is loaded through the list query, so it has the same shape and permission
        // view as the listed requests.
        var created = await ApprovalList.Load(db, [entity.Id], user, permissions, ct);
        return created.Single();
    }
}
