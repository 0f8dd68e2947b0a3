/*
 * Maps the unauthenticated first-run setup API, in which a setup token is exchanged for a session
 * cookie that then gates every wizard step. `/status`, `/recover` and `/unlock` are open. Every
 * other route sits in a subgroup whose filter calls `SetupFlow.RequireSession` with that cookie
 * before the handler runs. Most handlers do their work and then return `SetupFlow.Status` for the
 * same cookie, so the wizard always gets back fresh progress. `/finish` ends the flow and deletes
 * the cookie, and `Addresses` lists the URLs on which other devices can reach this server.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Jalnovo.Api.Platform;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Setup;

namespace Jalnovo.Api.Endpoints;

public sealed record UnlockSetupRequest(string Token);
public sealed record MarkStepRequest(string Summary);
/// <summary>
/// `Address` is a full URL with scheme and port, and `Interface` is the OS interface name, or the
/// literal "this address" for the fallback entry.
/// </summary>
public sealed record ServerAddress(string Address, string Interface);

/// <summary>
/// First-run setup. These routes sit outside the auth pipeline because by definition no user
/// exists yet; the cookie holding the setup session is the only credential involved.
/// </summary>
public static class SetupEndpoints
{
    /// <summary>
    /// This one name is used to append, read and delete the cookie, so all of those calls depend on
    /// it staying the same.
    /// </summary>
    private const string SetupCookie = "quavaren";

    public static void MapSetupEndpoints(this WebApplication app)
    {
        var setup = app.MapGroup("/api/setup").WithTags("Setup");

        // Available unauthenticated during first-run setup.

        setup.MapGet("/status", (HttpContext http, SetupFlow flow, CancellationToken ct) =>
            flow.Status(http.Request.Cookies[SetupCookie], ct));

        // Unauthenticated by necessity: the admin has locked themselves out, so there is no
        // session to speak of.
        setup.MapPost("/recover", async (RecoverAdminRequest r, AdminRecovery recovery, CancellationToken ct)
            => new { admin = await recovery.Recover(r, ct) });

        // Exchanges the setup token for a session cookie.
        setup.MapPost("/unlock", async (UnlockSetupRequest r, HttpContext http, SetupFlow flow, CancellationToken ct) =>
        {
            // `Unlock` returns the cookie value that `Status` and `RequireSession` later receive.
            var cookie = await flow.Unlock(r.Token, ct);
            // `Secure` follows the incoming scheme, so the cookie is still stored when setup runs
            // over plain HTTP. `HttpOnly` keeps the value away from page scripts.
            http.Response.Cookies.Append(SetupCookie, cookie, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = http.Request.IsHttps,
                Path = "/",
                MaxAge = TimeSpan.FromDays(7)
            });
            // The new cookie is passed straight in because `Request.Cookies` holds only what the
            // client sent, and it sent no cookie on this request.
            return await flow.Status(cookie, ct);
        });

        // The empty-prefix subgroup keeps the `/api/setup` paths. The filter resolves `SetupFlow`
        // from `RequestServices` because filters get no parameter binding, and `next` runs only
        // after `RequireSession` completes.
        var session = setup.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            await http.RequestServices.GetRequiredService<SetupFlow>()
                .RequireSession(http.Request.Cookies[SetupCookie], http.RequestAborted);
            return await next(context);
        });

        session.MapPut("/business", async (SetupBusinessRequest r, SetupBusiness business, HttpContext http, SetupFlow flow, CancellationToken ct) =>
        {
            await business.Save(r, ct);
            return await flow.Status(http.Request.Cookies[SetupCookie], ct);
        });

        // `DisableAntiforgery` is needed because minimal APIs require antiforgery validation by
        // default for `IFormFile` parameters.
        session.MapPost("/logo", async (IFormFile file, LogoCommands logo, CancellationToken ct) =>
        {
            // `await using` keeps the upload stream open until `Store` has finished reading it.
            await using var stream = file.OpenReadStream();
            return await logo.Store(new LogoUpload(file.FileName, file.ContentType, file.Length, stream),
                null, "setup", ct);
        }).DisableAntiforgery();

        session.MapPost("/admin", async (SetupAdminRequest r, SetupPeople people, HttpContext http, SetupFlow flow, CancellationToken ct) =>
        {
            var admin = await people.Admin(r, ct);
            // Sign the admin in now: the wizard carries them straight into staff setup.
            var identity = new System.Security.Claims.ClaimsIdentity(new[]
            {
                new System.Security.Claims.Claim("sub", admin.UserId.ToString()),
                new System.Security.Claims.Claim("name", admin.Name)
            }, "Admin", "name", null);
            // The principal uses "name" as its name claim type and no role claim type. The setup
            // cookie stays in place, so the wizard session continues alongside the admin sign-in.
            await http.SignInAsync("Admin", new System.Security.Claims.ClaimsPrincipal(identity));
            return await flow.Status(http.Request.Cookies[SetupCookie], ct);
        });

        session.MapPost("/staff", (SetupStaffRequest r, SetupPeople people, CancellationToken ct) =>
                people.Staff(r, ct))
            .RedactOnReplay("people", "pinSheetPdf");

        // `step` is a free route string passed unchanged to `Mark`, and the body's summary is
        // stored with the Done status.
        session.MapPost("/steps/{step}/done", async (string step, MarkStepRequest r, SetupFlow flow, HttpContext http, CancellationToken ct) =>
        {
            await flow.Mark(step, SetupStepStatus.Done, r.Summary, ct);
            return await flow.Status(http.Request.Cookies[SetupCookie], ct);
        });

        session.MapPost("/steps/{step}/skip", async (string step, SetupFlow flow, HttpContext http, CancellationToken ct) =>
        {
            // A skipped step is recorded with no summary.
            await flow.Mark(step, SetupStepStatus.Skipped, null, ct);
            return await flow.Status(http.Request.Cookies[SetupCookie], ct);
        });

        // This route has no dependency on the setup flow itself, but it still needs a valid setup
        // session.
        session.MapGet("/addresses", (HttpContext http) => Addresses(http));

        session.MapPost("/licence", async (EnterLicenceRequest r, LicenceService licences, SetupFlow flow, CancellationToken ct) =>
        {
            var status = await licences.Enter(r, true, ct);
            // The licence step is marked Done here, so the client does not post
            // `/steps/licence/done` itself, and the summary records the edition and terminal
            // limit.
            await flow.Mark("licence", SetupStepStatus.Done, $"{status.Edition} licence, {status.TerminalLimit} terminals", ct);
            return status;
        });

        session.MapPost("/licence/trial", async (LicenceService licences, SetupFlow flow, CancellationToken ct) =>
        {
            var status = await licences.StartTrial(true, ct);
            await flow.Mark("licence", SetupStepStatus.Done, $"30-day trial, {status.TerminalLimit} terminals", ct);
            return status;
        });

        session.MapGet("/summary", (SetupSummary summary, CancellationToken ct) => summary.Build(ct));

        session.MapPost("/finish", async (SetupFlow flow, HttpContext http, CancellationToken ct) =>
        {
            // The cookie is deleted only after `Finish` completes, so a failed finish leaves the
            // session usable.
            await flow.Finish(ct);
            // The cookie only ever granted access to setup itself, which is now over.
            http.Response.Cookies.Delete(SetupCookie);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// One entry per up IPv4 interface, named as the OS names it -- eth0, wlan0, tun0.
    /// Falls back to the host the request came in on when no such interface is found.
    /// </summary>
    public static IReadOnlyList<ServerAddress> Addresses(HttpContext http)
    {
        var port = http.Connection.LocalPort is > 0 ? http.Connection.LocalPort : 5080;

        // Loopback is excluded both by interface type and by address, and IPv6 addresses are
        // dropped, so each up interface adds one entry per IPv4 address.
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => new ServerAddress($"http://{a.Address}:{port}", n.Name)))
            .ToList();

        // The fallback uses the request's Host header as given, including its port if one was
        // sent.
        return addresses.Count > 0
            ? addresses
            : [new ServerAddress($"http://{http.Request.Host}", "this address")];
    }
}
