using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>Asking, and — once a request is approved — doing the thing it asked for.</summary>
public sealed record CreateApprovalRequestDto(
    ApprovalKind Kind,
    Guid TicketId,
    Guid? LineId,
    JsonElement Payload,
    Guid? PreferredApproverId = null
);

public sealed record RejectApprovalRequestDto(string Note);

/// <summary>Carries out what was asked for once the manager has said yes.</summary>
/// <remarks>
/// Everything that checked the request when it was made checks it again here.
/// Doing it twice is the point: a manager approving a request is not entitled to
/// do something nobody could have done.
/// </remarks>
public sealed class ApprovalActions(
    IJalnovoDb db,
    TicketActions actions,
    TicketPrints prints,
    Jalnovo.Application.Tickets.MoveTicket move,
    Jalnovo.Application.Tickets.MergeTickets merge)
{
    /// <summary>
    /// Web defaults give camelCase names, and enums are written as their names, so stored payloads
    /// read the same way they were written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Reading back a payload that holds only JSON null throws a domain error instead of returning
    /// null.
    /// </summary>
    public static T Payload<T>(string json)
    {
        var payload = JsonSerializer.Deserialize<T>(json, Json);
        return payload ?? throw new DomainException("The request is missing its details.");
    }

    public static string Serialize(object payload) => JsonSerializer.Serialize(payload, Json);

    /// <summary>
    /// The tickets a request is about — for the audit row at each of them.
    /// </summary>
    /// <remarks>
    /// A merge is about several tickets, read from its payload. A move and the
    /// others are about one, the request's own ticket.
    /// </remarks>
    public static List<Guid> TicketIds(ApprovalKind kind, Guid ticketId, string payloadJson) =>
        kind == ApprovalKind.Merge
            ? MergeTickets.Ids(Payload<MergeTicketsRequest>(payloadJson))
            : [ticketId];

    /// <summary>
    /// What the manager is about to say yes to — the same summary the action
    /// would give for the same request at this moment.
    /// </summary>
    /// <remarks>
    /// Each request's <i>check</i> is replayed, so whatever would fail now is
    /// caught before approval as well as at execution.
    /// </remarks>
    public async Task<ActionSummary> Check(
        ApprovalKind kind, Guid ticketId, Guid? lineId, string payloadJson, Guid terminalId, CancellationToken ct)
    {
        // Each case replays the same check its action in Apply runs, so a request that would fail
        // at execution is refused before anyone approves it.
        switch (kind)
        {
            case ApprovalKind.Void:
            {
                var ticket = await Ticket(ticketId, ct);
                return TicketActions.CheckVoid(ticket, Line(lineId), Payload<VoidLineRequest>(payloadJson));
            }
            case ApprovalKind.Gift:
            {
                var ticket = await Ticket(ticketId, ct);
                return TicketActions.CheckGift(ticket, Line(lineId), Payload<GiftLineRequest>(payloadJson));
            }
            case ApprovalKind.PriceChange:
            {
                var ticket = await Ticket(ticketId, ct);
                return TicketActions.CheckPriceChange(ticket, Line(lineId), Payload<ChangePriceRequest>(payloadJson));
            }
            case ApprovalKind.Discount:
            {
                var ticket = await Ticket(ticketId, ct);
                return TicketActions.CheckDiscount(ticket, Payload<DiscountRequest>(payloadJson));
            }
            case ApprovalKind.Reprint:
            {
                var ticket = await Ticket(ticketId, ct);
                // A ticket with no lines that count has no bill, so there is nothing to reprint.
                if (!ticket.Lines.Any(l => l.Counts))
                    throw new DomainException("There is nothing on this ticket to bill.");
                var request = Payload<ReprintRequest>(payloadJson);
                // The reason is optional; an empty result is stored as no reason at all rather
                // than as an empty string.
                var reason = ActionReasons.FreeText(request.Reason, required: false);
                return new ActionSummary("Reprint bill", ticket.Total, string.IsNullOrEmpty(reason) ? null : reason);
            }
            case ApprovalKind.Move:
            {
                var ticket = await move.Load(ticketId, ct);
                var table = await move.Check(ticket, Payload<MoveTicketRequest>(payloadJson), terminalId, ct);
                return new ActionSummary($"Move to {Label(table.Name)}", ticket.Total);
            }
            case ApprovalKind.Merge:
            {
                var request = Payload<MergeTicketsRequest>(payloadJson);
                // The request is filed against the kept ticket; a payload naming another ticket as
                // the target is refused, so the approval and its audit rows stay on the ticket
                // that survives.
                if (request.IntoTicketId != ticketId)
                    throw new DomainException("A merge request belongs to the ticket that is kept.");
                var found = await merge.Load(MergeTickets.Ids(request), ct);
                await merge.Check(found, request, terminalId, ct);
                // Only the absorbed tickets are listed, sorted by number, so the summary reads the
                // same however the ids were ordered in the payload. Single throws unless exactly
                // one loaded ticket is the kept one.
                var absorbed = found.Where(k => k.Id != ticketId).OrderBy(k => k.Number).Select(k => $"#{k.Number}");
                return new ActionSummary(
                    $"Merge {string.Join(", ", absorbed)} into #{found.Single(k => k.Id == ticketId).Number}",
                    found.Sum(k => k.Total));
            }
            default:
                throw new DomainException("Unknown request.");
        }
    }

    /// <summary>Does what the request asked for, stamping the approver on it.</summary>
    public async Task<AfterApproval> Apply(ApprovalRequest request, TicketActor actor, CancellationToken ct)
    {
        var json = request.PayloadJson;
        switch (request.Kind)
        {
            case ApprovalKind.Void:
            {
                var ticket = await Ticket(request.TicketId, ct);
                await actions.Void(ticket, Line(request.OrderLineId), Payload<VoidLineRequest>(json), actor, ct);
                return new([ticket], []);
            }
            case ApprovalKind.Gift:
            {
                var ticket = await Ticket(request.TicketId, ct);
                await actions.Gift(ticket, Line(request.OrderLineId), Payload<GiftLineRequest>(json), actor, ct);
                return new([ticket], []);
            }
            case ApprovalKind.PriceChange:
            {
                var ticket = await Ticket(request.TicketId, ct);
                await actions.ChangePrice(ticket, Line(request.OrderLineId), Payload<ChangePriceRequest>(json), actor, ct);
                return new([ticket], []);
            }
            case ApprovalKind.Discount:
            {
                var ticket = await Ticket(request.TicketId, ct);
                await actions.Discount(ticket, Payload<DiscountRequest>(json), actor, ct);
                return new([ticket], []);
            }
            case ApprovalKind.Reprint:
            {
                // The reprint carries the terminal and the approver who signed it off.
                var ticket = await Ticket(request.TicketId, ct);
                await prints.Reprint(ticket, actor.TerminalId, actor.ApprovedById, ct);
                return new([ticket], []);
            }
            case ApprovalKind.Move:
            {
                var ticket = await move.Load(request.TicketId, ct);
                // The move is checked again after approval, since the table or ticket may have
                // changed while the request waited.
                var table = await move.Check(ticket, Payload<MoveTicketRequest>(json), actor.TerminalId, ct);
                var from = move.Apply(ticket, table, actor.UserId, actor.TerminalId, actor.ApprovedById);
                // The table the ticket left is reported so its state can be refreshed; it is null
                // when Apply returns no table.
                return new([ticket], [], from?.Id);
            }
            case ApprovalKind.Merge:
            {
                var payload = Payload<MergeTicketsRequest>(json);
                var found = await merge.Load(MergeTickets.Ids(payload), ct);
                // Merge is checked again after approval for the same reason as move: the tickets
                // may have changed since the request was made.
                await merge.Check(found, payload, actor.TerminalId, ct);
                var (kept, absorbed) = merge.Apply(found, payload, actor.UserId, actor.TerminalId, actor.ApprovedById);

                // The kept ticket comes first, followed by every absorbed ticket; the absorbed ids
                // are also returned on their own as merged away.
                var changed = new List<Ticket>(1 + absorbed.Count) { kept };
                changed.AddRange(absorbed);
                return new(changed, absorbed.Select(k => k.Id).ToList());
            }
            default:
                throw new DomainException("Unknown request.");
        }
    }

    /// <summary>
    /// Loads the ticket with its lines and table. A missing ticket is not found, while a closed one
    /// is refused, so no action runs against a settled bill.
    /// </summary>
    private async Task<Ticket> Ticket(Guid id, CancellationToken ct)
    {
        var ticket = await db.Tickets.Include(k => k.Lines).Include(k => k.Table)
                       .FirstOrDefaultAsync(k => k.Id == id, ct)
                       ?? throw new NotFoundException("Ticket not found.");
        if (!ticket.IsOpen)
            throw new DomainException($"#{ticket.Number} is no longer open.");
        return ticket;
    }

    /// <summary>
    /// Line actions need a line id; a request without one is refused here rather than passed on as
    /// empty.
    /// </summary>
    private static Guid Line(Guid? lineId) =>
        lineId ?? throw new DomainException("Choose the line first.");

    /// <summary>
    /// An all-digit name such as "12" reads as "Table 12"; any other name is shown as it is. An
    /// empty name also counts as all digits.
    /// </summary>
    private static string Label(string table) =>
        table.All(char.IsDigit) ? $"Table {table}" : table;
}

/// <summary>What carrying out an approved request changed.</summary>
public sealed record AfterApproval(
    List<Ticket> Changed, List<Guid> MergedAway, Guid? MovedFromTableId = null);
