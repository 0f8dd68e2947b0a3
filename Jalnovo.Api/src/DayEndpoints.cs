/*
 * Maps the trading-day and till routes, all behind authorization, onto application handlers
 * resolved per request. The lambdas only pass route ids, bodies and the cancellation token
 * through. Shift routes take the shift id from the path with a GUID constraint, so a malformed id
 * does not match a route and never reaches a handler.
 */
using Jalnovo.Application.Cash;
using Jalnovo.Application.Day;

namespace Jalnovo.Api.Endpoints;

public static class DayEndpoints
{
    public static void MapDayEndpoints(this WebApplication app)
    {
        // The trading day: opened once, before any shift can start.
        var day = app.MapGroup("/api/day").WithTags("Day").RequireAuthorization();
        day.MapPost("/open", (OpenDay open, CancellationToken ct) => open.Execute(ct));

        // The till: day status, shifts, counts, pay-outs and drops.
        var pos = app.MapGroup("/api/pos").WithTags("Day and shifts").RequireAuthorization();
        pos.MapGet("/day", (GetDayStatus status, CancellationToken ct) => status.Execute(ct));

        // Closing the day sits with the shift controls, next to /day.
        pos.MapPost("/day/close", (CloseWorkPeriod close, CancellationToken ct) => close.Execute(ct));
        // Opening creates the shift, so its details come wholly from the body and, unlike the
        // other shift routes, no id is in the path.
        pos.MapPost("/shifts", (OpenShiftRequest r, OpenShift open, CancellationToken ct) => open.Execute(r, ct));
        pos.MapGet("/shifts/current", (ShiftQueries shifts, CancellationToken ct) => shifts.Current(ct));
        pos.MapGet("/shifts/{id:guid}/summary", (Guid id, ShiftQueries shifts, CancellationToken ct) => shifts.Summary(id, ct));
        pos.MapPost("/shifts/{id:guid}/count", (Guid id, CountShiftRequest r, CountShift count, CancellationToken ct) => count.Execute(id, r, ct));
        pos.MapPost("/shifts/{id:guid}/close", (Guid id, CloseShift close, CancellationToken ct) => close.Execute(id, ct));
        // Pay-outs and drops share one request shape and one handler and differ only in which
        // method is called.
        pos.MapPost("/shifts/{id:guid}/pay-out", (Guid id, DrawerMovementRequest r, DrawerMovements moves, CancellationToken ct) => moves.PayOut(id, r, ct));
        pos.MapPost("/shifts/{id:guid}/drop", (Guid id, DrawerMovementRequest r, DrawerMovements moves, CancellationToken ct) => moves.Drop(id, r, ct));
        pos.MapGet("/my-sales", (GetMySales mySales, CancellationToken ct) => mySales.Execute(ct));
        // Prints the signed-in user's own sales.
        pos.MapPost("/my-sales/print", async (PrintMySales print, CancellationToken ct) =>
        {
            // The print returns nothing, so the route answers 204 No Content once it completes.
            await print.Execute(ct);
            return Results.NoContent();
        });
    }
}
