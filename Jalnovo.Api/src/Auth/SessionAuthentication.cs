using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Api.Auth;

/// <summary>The claims a signed-in user is carried in, whichever way they signed in.</summary>
public static class SessionClaims
{
    public const string UserId = "sub", Name = "name", RoleId = "role_id", RoleName = "role_name",
        TerminalId = "terminal_id", TerminalName = "terminal_name", SessionId = "session_id";

    public static IEnumerable<Claim> Of(SessionUser u)
    {
        yield return new(UserId, u.UserId.ToString());
        yield return new(Name, u.Name);
        yield return new(RoleId, u.RoleId.ToString());
        yield return new(RoleName, u.RoleName);
        yield return new(TerminalName, u.TerminalName ?? "");
        if (u.TerminalId is { } t) yield return new(TerminalId, t.ToString());
        if (u.SessionId is { } s) yield return new(SessionId, s.ToString());
    }

    public static SessionUser? User(ClaimsPrincipal principal)
    {
        if (principal.Identity?.IsAuthenticated != true || !Guid.TryParse(principal.FindFirstValue(RoleId), out var role)) return null;
        Guid? Id(string type) => Guid.TryParse(principal.FindFirstValue(type), out var g) ? g : null;
        return new SessionUser(Guid.Parse(principal.FindFirstValue(UserId)!), principal.FindFirstValue(Name) ?? "", role,
            principal.FindFirstValue(RoleName) ?? "", Id(TerminalId), principal.FindFirstValue(TerminalName) ?? "", Id(SessionId));
    }
}

/// <summary>
/// Reads the POS session token (a Bearer token; on the live-event hub the access_token query) and asks
/// <see cref="SessionKeeper"/> whether its session is still live. A session that ended answers 401 with the
/// reason as its code, so the till goes back to the PIN screen saying why.
/// </summary>
public sealed class SessionTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, SessionTokens tokens, SessionKeeper keeper, TimeProvider clock)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>The route the till polls: seeing it doesn't keep a session from going idle.</summary>
    public const string PolledPath = "/api/auth/session";

    public static string? TokenOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header[7..].Trim();
        return request.Path.StartsWithSegments(Live.PosHub.Path) ? request.Query["access_token"].FirstOrDefault() : null;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (TokenOf(Request) is not { Length: > 0 } token) return AuthenticateResult.NoResult();
        var user = tokens.Read(token, clock.GetUtcNow());
        if (user is not { SessionId: { } session, TerminalId: { } terminal }) return Fail(SessionEndReasons.Expired);
        // The token belongs to the till it was issued on.
        if (Context.Items[CurrentSession.DeviceKey] is DeviceTerminal device && device.TerminalId != terminal)
            return Fail(SessionEndReasons.Revoked);

        var refresh = !Request.Path.StartsWithSegments(PolledPath) && !Request.Path.StartsWithSegments(Live.PosHub.Path);
        if (await keeper.Check(session, user.UserId, terminal, refresh, Context.RequestAborted) is { } ended) return Fail(ended);

        var principal = new ClaimsPrincipal(new ClaimsIdentity(SessionClaims.Of(user), Scheme.Name, SessionClaims.Name, null));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }

    private AuthenticateResult Fail(string reason)
    {
        Context.Items[nameof(SessionTokenHandler)] = reason;
        return AuthenticateResult.Fail(reason);
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        var reason = Context.Items[nameof(SessionTokenHandler)] as string;
        return Response.WriteAsJsonAsync(new { error = "Please log in.", code = reason ?? "unauthenticated" });
    }
}

public static class SessionAuthentication
{
    /// <summary>Picks the scheme by what the request carries: a session token, else the admin site's cookie.</summary>
    public const string Either = "SessionOrAdmin";
    public const string AdminScheme = "Admin";

    public static IServiceCollection AddJalnovoAuthentication(this IServiceCollection services)
    {
        services.AddSingleton<SessionTokens>();
        services.AddAuthentication(Either)
            .AddPolicyScheme(Either, null, o => o.ForwardDefaultSelector = http =>
                SessionTokenHandler.TokenOf(http.Request) is { Length: > 0 } ? SessionTokens.Scheme : AdminScheme)
            .AddScheme<AuthenticationSchemeOptions, SessionTokenHandler>(SessionTokens.Scheme, null)
            .AddCookie(AdminScheme, o =>
            {
                o.Cookie.Name = "jalnovo_admin";
                o.Cookie.HttpOnly = true;
                o.Cookie.SameSite = SameSiteMode.Strict;
                o.ExpireTimeSpan = TimeSpan.FromHours(12);
                o.SlidingExpiration = true;
                // An API answers 401 and 403; it doesn't redirect to a login page.
                o.Events.OnRedirectToLogin = c => Refuse(c.Response, StatusCodes.Status401Unauthorized, "Please log in.", "unauthenticated");
                o.Events.OnRedirectToAccessDenied = c => Refuse(c.Response, StatusCodes.Status403Forbidden, "Not allowed.", "forbidden");
                o.Events.OnValidatePrincipal = ValidateAdmin;
            });
        services.AddAuthorization();
        return services;
    }

    private static Task Refuse(HttpResponse response, int status, string error, string code)
    {
        response.StatusCode = status;
        return response.WriteAsJsonAsync(new { error, code });
    }

    /// <summary>The cookie carries the user's id; each request checks they are still active and still
    /// allowed on the admin site, and adds their role.</summary>
    private static async Task ValidateAdmin(CookieValidatePrincipalContext context)
    {
        var db = context.HttpContext.RequestServices.GetRequiredService<JalnovoDbContext>();
        var id = Guid.TryParse(context.Principal?.FindFirstValue(SessionClaims.UserId), out var g) ? g : Guid.Empty;
        var user = await db.Users.AsNoTracking().Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == id && u.Active, context.HttpContext.RequestAborted);
        if (user?.Role is not { CanUseAdminSite: true } role)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(AdminScheme);
            return;
        }
        context.Principal = new ClaimsPrincipal(new ClaimsIdentity(
            SessionClaims.Of(new SessionUser(user.Id, user.Name, role.Id, role.Name, null, "")), AdminScheme, SessionClaims.Name, null));
    }
}
