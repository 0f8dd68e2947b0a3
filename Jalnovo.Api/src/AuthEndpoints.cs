/*
 * Maps the HTTP routes for two sign-in paths: PIN login under /api/auth, which returns a token
 * from SessionTokens, and admin login under /api/admin, which signs in through the "Admin"
 * authentication scheme. The handlers delegate the real work to injected use-case objects such as
 * PinLogin and ChangePin, and shape their results into the records declared at the end.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Api.Auth;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.People;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Api.Endpoints;

public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/auth").WithTags("Auth");

        // The token gets the same ExpiresAt as the response body, so the client's expiry and the
        // token's expiry match.
        group.MapPost("/pin", async (PinLoginRequest request, PinLogin login, SessionTokens tokens, CancellationToken ct) =>
        {
            var result = await login.Execute(request, ct);
            var token = tokens.Issue(result.User, result.ExpiresAt);
            return new PinLoginResponse(token, result.ExpiresAt, result.IdleLogoutMinutes, ToDto(result.User), result.MustChangePin);
        });

        // Unlike the session routes, this has no authorization requirement, so a login screen can
        // call it before anyone is signed in.
        group.MapGet("/pin/max-length", (GetMaxPinLength get, CancellationToken ct)
            => get.Execute(ct));

        group.MapPost("/pin/change", async (ChangePinRequest request, ChangePin change, CancellationToken ct) =>
        {
            await change.Execute(request, ct);
            return Results.NoContent();
        }).RequireAuthorization();

        group.MapPost("/logout", async (Logout logout, CancellationToken ct) =>
        {
            await logout.Execute(ct);
            return Results.NoContent();
        }).RequireAuthorization();

        // Lets a signed-in client re-read the idle logout setting from PosSettings without logging
        // in again.
        group.MapGet("/session", async (JalnovoDbContext db, CancellationToken ct) =>
        {
            var settings = await PosSettings.Load(db, ct);
            return new SessionStatus(settings.IdleLogoutMinutesIfOn);
        }).RequireAuthorization();

        group.MapPost("/approve", (IssueApprovalRequest request, IssueApproval approve, CancellationToken ct)
            => approve.Execute(request, ct));

        group.MapGet("/me", async (ICurrentSession session, JalnovoDbContext db, CancellationToken ct) =>
        {
            var user = session.RequireUser();
            // ToDictionaryAsync throws if the role has two rows with the same permission key.
            var cells = await db.RolePermissions.AsNoTracking()
                .Where(p => p.RoleId == user.RoleId)
                .ToDictionaryAsync(p => p.PermissionKey, p => p.Value, ct);

            // Builds over every key in PermissionKeys.All, so the client gets a value for every
            // permission, not only for stored rows.
            var permissions = PermissionKeys.All.ToDictionary(k => k, k =>
            {
                // A key with no stored row for this role counts as Deny, and so does an approval
                // row on a key that can't be approved, as PermissionService judges it.
                var value = cells.GetValueOrDefault(k, PermissionValue.NotAllowed);
                return value == PermissionValue.NeedsApproval && !PermissionCatalog.IsApprovable(k)
                    ? PermissionValue.NotAllowed
                    : value;
            });

            return new MeResponse(ToDto(user), permissions);
        }).RequireAuthorization();

        var admin = app.MapGroup("/api/admin").WithTags("Admin site");

        admin.MapPost("/login", async (AdminLoginRequest request, AdminLogin login, HttpContext http, CancellationToken ct) =>
        {
            var user = await login.Execute(request, ct, http.Connection.RemoteIpAddress?.ToString());
            // The "name" claim is set as the name claim type, so Identity.Name returns the user's
            // name; the role claim type is left null.
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("sub", user.UserId.ToString()),
                new Claim("name", user.Name)
            }, "Admin", "name", null);
            await http.SignInAsync("Admin", new ClaimsPrincipal(identity));
            return ToDto(user);
        });

        // There is no RequireAuthorization here, so signing out of "Admin" also works without an
        // active admin sign-in.
        admin.MapPost("/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync("Admin");
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Maps RoleName onto the DTO's Role field; the terminal fields stay null when the user has
    /// none.
    /// </summary>
    private static SessionDto ToDto(SessionUser u) =>
        new(u.UserId, u.Name, u.RoleName, u.TerminalId, u.TerminalName);

    public sealed record SessionDto(Guid Id, string Name, string Role, Guid? TerminalId, string? TerminalName);
    public sealed record PinLoginResponse(string Token, DateTimeOffset ExpiresAt, int? IdleLogoutMinutes, SessionDto User, bool MustChangePin);
    /// <summary>
    /// Permissions holds one entry per known key, after the approvability check above.
    /// </summary>
    public sealed record MeResponse(SessionDto User, IReadOnlyDictionary<string, PermissionValue> Permissions);
    public sealed record SessionStatus(int? IdleLogoutMinutes);
}
