/*
 * Maps the point-of-sale and table-admin HTTP routes onto application command and query objects,
 * which minimal-API binding supplies per request along with route ids, bodies and a cancellation
 * token. Every ticket, line, approval and settling route sits under the authorized "/api/pos"
 * group, and table and area setup sits under a second authorized "/api/admin/tables" group.
 * Handlers mostly return the command's result as the response, while commands that are only
 * awaited reply 204 No Content.
 */
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Day;
using Jalnovo.Application.Settling;
using Jalnovo.Application.Tables;
using Jalnovo.Application.Tickets;

namespace Jalnovo.Api.Endpoints;

public static class TicketEndpoints
{
    public static void MapTicketEndpoints(this WebApplication app)
    {
        // Authorization and the route prefix set on the group apply to every endpoint mapped
        // through it below.
        var pos = app.MapGroup("/api/pos").WithTags("Tickets").RequireAuthorization();

        // tableIds is optional: left out or blank, ParseIds yields null and the map has every table.
        pos.MapGet("/tables", (string? tableIds, GetTableMap map, CancellationToken ct) =>
            map.Execute(ParseIds(tableIds), ct));

        pos.MapGet("/tickets/takeaway", (GetTakeawayTickets list, CancellationToken ct) => list.Execute(ct));

        // The guid constraint means literal segments such as "takeaway" and "settled" never match
        // this route, so those sibling routes do not clash with ticket ids; a malformed id gets no
        // route match instead of a bad-request error.
        pos.MapGet("/tickets/{id:guid}", (Guid id, GetTicket get, CancellationToken ct) => get.Execute(id, ct));

        pos.MapPost("/tickets", (StartTicketRequest r, StartTicket start, CancellationToken ct) => start.Execute(r, ct));
        // Taking and releasing a ticket lock share one path and differ only by verb, POST versus
        // DELETE.
        pos.MapPost("/tickets/{id:guid}/lock", (Guid id, LockTicket take, CancellationToken ct) => take.Execute(id, ct));
        // The release is only awaited, so the handler builds its own 204 reply.
        pos.MapDelete("/tickets/{id:guid}/lock", async (Guid id, UnlockTicket release, CancellationToken ct) =>
        {
            await release.Execute(id, ct);
            return Results.NoContent();
        });
        // The ticket id comes from the route, and the move details come from the JSON body.
        pos.MapPost("/tickets/{id:guid}/move", (Guid id, MoveTicketRequest r, MoveTicket move, CancellationToken ct) => move.Execute(id, r, ct));
        pos.MapPost("/tickets/merge", (MergeTicketsRequest r, MergeTickets merge, CancellationToken ct) => merge.Execute(r, ct));

        pos.MapPatch("/tickets/{id:guid}", (Guid id, UpdateTicketRequest r, UpdateTicket update, CancellationToken ct) =>
            update.Execute(id, r, ct));

        // The line id for changes and removal below comes from the route, not from the body.
        pos.MapPost("/tickets/{id:guid}/lines", (Guid id, AddLineRequest r, AddLine add, CancellationToken ct) =>
            add.Execute(id, r, ct));
        // One ChangeLine instance serves both the quantity PATCH and the DELETE, through different
        // methods.
        pos.MapPatch("/tickets/{id:guid}/lines/{lineId:guid}",
            (Guid id, Guid lineId, ChangeLineRequest r, ChangeLine change, CancellationToken ct) =>
                change.Quantity(id, lineId, r, ct));
        pos.MapDelete("/tickets/{id:guid}/lines/{lineId:guid}",
            (Guid id, Guid lineId, ChangeLine change, CancellationToken ct) =>
                change.Remove(id, lineId, ct));

        // The four print routes share one PrintTicket service and pick its method by path suffix.
        pos.MapPost("/tickets/{id:guid}/print", (Guid id, PrintTicket print, CancellationToken ct) => print.Print(id, ct));
        pos.MapPost("/tickets/{id:guid}/send", (Guid id, PrintTicket print, CancellationToken ct) => print.Send(id, ct));
        pos.MapPost("/tickets/{id:guid}/print-bill", (Guid id, PrintTicket print, CancellationToken ct) => print.PrintBill(id, ct));
        pos.MapPost("/tickets/{id:guid}/reprint-bill", (Guid id, PrintTicket print, CancellationToken ct) => print.Reprint(id, ct));

        // Line actions
        pos.MapPost("/tickets/{id:guid}/lines/{lineId:guid}/void",
            (Guid id, Guid lineId, VoidLineRequest r, TicketActionCommands act, CancellationToken ct) =>
                act.Void(id, lineId, r, ct));
        // Each line action passes the ticket id, the line id and its own request type to
        // TicketActionCommands.
        pos.MapPost("/tickets/{id:guid}/lines/{lineId:guid}/gift",
            (Guid id, Guid lineId, GiftLineRequest r, TicketActionCommands act, CancellationToken ct) =>
                act.Gift(id, lineId, r, ct));
        pos.MapPost("/tickets/{id:guid}/lines/{lineId:guid}/price",
            (Guid id, Guid lineId, ChangePriceRequest r, TicketActionCommands act, CancellationToken ct) =>
                act.ChangePrice(id, lineId, r, ct));
        // The discount targets the whole ticket, so it takes no line id.
        pos.MapPost("/tickets/{id:guid}/discount",
            (Guid id, DiscountRequest r, TicketActionCommands act, CancellationToken ct) => act.Discount(id, r, ct));

        // Approval requests
        pos.MapPost("/approvals", (CreateApprovalRequestDto r, CreateApprovalRequest create, CancellationToken ct) => create.Execute(r, ct));
        // status is optional and passed through unchanged when absent.
        pos.MapGet("/approvals", (string? status, ListApprovals list, CancellationToken ct) => list.Execute(status, ct));
        // kind is bound from the query string as an ApprovalKind enum value, and a missing or
        // unparseable value fails binding with a 400 before Approvers runs.
        pos.MapGet("/approvals/approvers", (Domain.Service.ApprovalKind kind, Approvers approvers, CancellationToken ct) =>
            approvers.Execute(kind, ct));
        pos.MapPost("/approvals/{id:guid}/approve", async (Guid id, HttpRequest http, ApproveRequest approve, CancellationToken ct) =>
        {
            // The body is read by hand so that approving works with no body at all: a zero or
            // absent Content-Length, including a chunked upload that has no length header, leaves
            // body null.
            ApproveRequestDto? body = http.ContentLength > 0 ? await http.ReadFromJsonAsync<ApproveRequestDto>(cancellationToken: ct) : null;
            return await approve.Execute(id, ct, body);
        });
        // A missing reject body is replaced with a DTO holding null, so RejectRequest never
        // receives a null request.
        pos.MapPost("/approvals/{id:guid}/reject", (Guid id, RejectApprovalRequestDto? r, RejectRequest reject, CancellationToken ct) =>
            reject.Execute(id, r ?? new RejectApprovalRequestDto(null), ct));
        pos.MapPost("/approvals/{id:guid}/cancel", (Guid id, CancelRequest cancel, CancellationToken ct) => cancel.Execute(id, ct));

        // Settling
        pos.MapGet("/tickets/settled", (GetSettledTickets list, CancellationToken ct) => list.Execute(ct));
        // The ticket id is the only input; the choices come from BroughtByChoices.
        pos.MapGet("/tickets/{id:guid}/brought-by", (Guid id, BroughtByChoices choices, CancellationToken ct) => choices.Execute(id, ct));
        pos.MapPost("/tickets/{id:guid}/payments", (Guid id, AddPaymentRequest r, PaymentCommands payments, CancellationToken ct) =>
            payments.Add(id, r, ct));
        // Both the ticket id and the payment id come from the route.
        pos.MapDelete("/tickets/{id:guid}/payments/{paymentId:guid}", (Guid id, Guid paymentId, PaymentCommands payments, CancellationToken ct) =>
            payments.Remove(id, paymentId, ct));
        pos.MapPost("/tickets/{id:guid}/settle", (Guid id, SettleTicket settle, CancellationToken ct) => settle.Execute(id, ct));
        pos.MapPost("/tickets/{id:guid}/receipt/reprint", async (Guid id, ReprintReceipt reprint, CancellationToken ct) =>
        {
            await reprint.Execute(id, ct);
            return Results.NoContent();
        });
        pos.MapPost("/tickets/{id:guid}/close-voided", async (Guid id, CloseVoidedTicket close, CancellationToken ct) =>
        {
            await close.Execute(id, ct);
            return Results.NoContent();
        });
        pos.MapPost("/tickets/{id:guid}/close-empty", async (Guid id, CloseEmptyTicket close, CancellationToken ct) =>
        {
            await close.Execute(id, ct);
            return Results.NoContent();
        });
        // The retry names both the ticket and the print job, and it replies 204 once the retry has
        // been awaited.
        pos.MapPost("/tickets/{id:guid}/print-jobs/{jobId:guid}/retry", async (Guid id, Guid jobId, RetryTicketPrint retry, CancellationToken ct) =>
        {
            await retry.Execute(id, jobId, ct);
            return Results.NoContent();
        });

        // Table and area setup lives in its own authorized admin group, apart from the POS routes.
        var tables = app.MapGroup("/api/admin/tables").WithTags("Tables").RequireAuthorization();
        tables.MapGet("/", (GetTablesAdmin get, CancellationToken ct) => get.Execute(ct));
        // Passing null as the id makes SaveTable create, while the PUT below passes the route id
        // to update; both reply 204.
        tables.MapPost("/", async (TableRequest r, SaveTable save, CancellationToken ct) =>
        {
            await save.Execute(null, r, ct);
            return Results.NoContent();
        });
        tables.MapPut("/{id:guid}", async (Guid id, TableRequest r, SaveTable save, CancellationToken ct) =>
        {
            await save.Execute(id, r, ct);
            return Results.NoContent();
        });
        tables.MapDelete("/{id:guid}", async (Guid id, DeleteTableOrArea delete, CancellationToken ct) =>
        {
            await delete.Table(id, ct);
            return Results.NoContent();
        });
        // Quick-add returns whatever QuickAddTables yields, unlike the single-table save.
        tables.MapPost("/quick-add", (QuickAddRequest r, QuickAddTables add, CancellationToken ct) => add.Execute(r, ct));
        // Areas use the same null-versus-id convention as tables, but the save result is returned
        // instead of a 204.
        tables.MapPost("/areas", (AreaRequest r, SaveArea save, CancellationToken ct) => save.Execute(null, r, ct));
        tables.MapPut("/areas/{id:guid}", (Guid id, AreaRequest r, SaveArea save, CancellationToken ct) => save.Execute(id, r, ct));
        // Area deletion goes through the same DeleteTableOrArea service as table deletion, via its
        // Area method.
        tables.MapDelete("/areas/{id:guid}", async (Guid id, DeleteTableOrArea delete, CancellationToken ct) =>
        {
            await delete.Area(id, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Returns null for a null, empty or whitespace-only string, which the table map treats as all
    /// tables. Otherwise it splits on commas, trims each entry and keeps only the entries that
    /// parse as GUIDs, so "x, ,&lt;guid&gt;" yields a one-item list. Input in which nothing parses
    /// yields an empty list rather than null.
    /// </summary>
    private static List<Guid>? ParseIds(string? ids)
    {
        if (string.IsNullOrWhiteSpace(ids)) return null;
        return ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToList();
    }
}
