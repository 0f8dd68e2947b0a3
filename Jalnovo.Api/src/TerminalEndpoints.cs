/*
 * Maps HTTP routes for terminal devices and their administration, each handing the work to an
 * injected use-case object's Execute method. Device-facing routes live under /api/terminals and
 * use the TerminalApp CORS policy. Management routes live under /api/admin/terminals and require
 * authorization. Handlers with no result answer 204 No Content.
 */
using Jalnovo.Application.Auth;
using Jalnovo.Application.Terminals;

namespace Jalnovo.Api.Endpoints;

public static class TerminalEndpoints
{
    /// <summary>Registers terminal device/admin endpoints.</summary>
    public static void MapTerminalEndpoints(this WebApplication app)
    {
        // The group only adds a tag, so each device route calls RequireCors itself. A new route
        // without that call gets no TerminalApp policy.
        var device = app.MapGroup("/api/terminals").WithTags("Terminals");

        // ---- Unauthenticated: device pairing and admin checks ----

        device.MapPost("/pairing", (StartPairing start, CancellationToken ct) => start.Execute(ct))
            .RequireCors("TerminalApp");

        device.MapPost("/pairing/claim", (ClaimPairingRequest request, ClaimPairing claim, CancellationToken ct) =>
            claim.Execute(request, ct))
            .RequireCors("TerminalApp");

        device.MapPost("/verify-admin", async (AdminLoginRequest request, AdminLogin login, HttpContext http, CancellationToken ct) =>
        {
            // The caller's IP goes in as a string, or null when the connection has no remote
            // address. Note the argument order differs from KioskExit below.
            await login.Execute(request, ct, http.Connection.RemoteIpAddress?.ToString());
            return Results.NoContent();
        })
            .RequireCors("TerminalApp");

        device.MapPost("/kiosk-exit", async (AdminLoginRequest request, KioskExit exit, HttpContext http, CancellationToken ct) =>
        {
            await exit.Execute(request, http.Connection.RemoteIpAddress?.ToString(), ct);
            return Results.NoContent();
        })
            .RequireCors("TerminalApp");

        // Mapped on the app, not the device group, so this route sits outside /api/terminals and
        // has no CORS policy.
        app.MapGet("/api/device", async (GetDeviceInfo info, CancellationToken ct) => await info.Execute(ct))
            .WithTags("Terminals");

        // ---- Admin management (requires authorization) ----

        var terminals = app.MapGroup("/api/admin/terminals").WithTags("Terminals").RequireAuthorization();

        terminals.MapGet("/", async (ListTerminals list, CancellationToken ct) => await list.Execute(ct));

        // Because of the guid constraint, a non-GUID id does not match this route.
        terminals.MapPut("/{id:guid}", async (Guid id, TerminalRequest request, UpdateTerminal update, CancellationToken ct) =>
        {
            return await update.Execute(id, request, ct);
        });

        terminals.MapPost("/move", async (MoveTerminalsRequest r, MoveTerminals move, CancellationToken ct) =>
        {
            var affectedStoreId = await move.Execute(r, ct);
            // Wrapping the value makes the response JSON with a single affectedStoreId property.
            return new { affectedStoreId };
        });

        terminals.MapPost("/pair", async (PairTerminalRequest request, PairTerminal pair, CancellationToken ct) =>
        {
            return await pair.Execute(request, ct);
        });
        terminals.MapPost("/{id:guid}/revoke", async (Guid id, RevokeTerminal revoke, CancellationToken ct) =>
        {
            await revoke.Execute(id, ct);
            return Results.NoContent();
        });

        terminals.MapPut("/{id:guid}/price-list", async (Guid id, TerminalPriceListRequest r, SetTerminalPriceList set, CancellationToken ct) =>
        {
            await set.Execute(id, r, ct);
            return Results.NoContent();
        });
    }
}
