/*
 * Signs a user in to the admin site with a user name and password. The name is trimmed and
 * lower-cased, then used with the caller's IP as two throttle keys; if either is locked the
 * request stops before any database read. An account counts only if it is active, has a password
 * hash and has a role allowed on the admin site, and the password must verify against that hash.
 * Each failure writes and saves an audit record, then counts a miss through Failed. A success
 * clears the user's throttle key, resets the account's lock fields and returns the session user.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>Sign-in to the admin site with a user name and a password.</summary>
public sealed class AdminLogin
{
    private readonly IJalnovoDb _db;
    private readonly IPinHasher _hasher;
    private readonly IAuditLog _audit;
    private readonly LoginThrottle _throttle;

    public AdminLogin(IJalnovoDb db, IPinHasher hasher, IAuditLog audit, LoginThrottle throttle)
    {
        _db = db;
        _hasher = hasher;
        _audit = audit;
        _throttle = throttle;
    }

    public async Task<SessionUser> Execute(AdminLoginRequest request, CancellationToken ct, string? ip = null)
    {
        // A null name becomes empty, and " Bob " becomes "bob", so lookups and throttle keys
        // ignore case and surrounding spaces.
        var name = (request.UserName ?? "").Trim().ToLowerInvariant();
        var keys = new[] { LoginThrottle.UserKey(name), LoginThrottle.IpKey(ip) };

        if (_throttle.LockedUntil(keys) is { } until)
            throw new LoginLockedException(until);

        var user = await _db.Users.Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.UserName == name && u.Active, ct);

        // Only an active account with a password and a role allowed on the admin
        // site gets in. Everyone else is told the same as a wrong password.
        if (user is null || user.PasswordHash is null || !user.Role.CanUseAdminSite)
        {
            _audit.Write(new AuditRecord(
                "auth.admin_failed", NewValue: new { user = name, ip }));
            // Saved before throwing so the failed-attempt audit record is kept even though the
            // caller gets an exception.
            await _db.SaveChangesAsync(ct);
            throw Failed(keys);
        }

        if (!_hasher.Verify(request.Password ?? "", user.PasswordHash))
        {
            _audit.Write(new AuditRecord(
                "auth.admin_failed", nameof(User), user.Id.ToString(), null, new { ip }, null, user.Id));
            await _db.SaveChangesAsync(ct);
            throw Failed(keys);
        }

        // Only the user key is cleared; the IP key keeps its count of misses.
        _throttle.Clear(keys[0]);
        user.FailedAttempts = 0;
        user.LockedUntil = null;

        _audit.Write(new AuditRecord("auth.admin_login", nameof(User), user.Id.ToString(), null, null, null, user.Id));
        await _db.SaveChangesAsync(ct);

        return new SessionUser(user.Id, user.Name, user.RoleId, user.Role.Name, null, "");
    }

    // Counts the miss; if that locks the keys the caller gets the lock,
    // otherwise the plain refusal.
    private Exception Failed(string[] keys)
    {
        // Counting the miss first means the miss that reaches the limit returns the lock rather
        // than a plain refusal.
        _throttle.Fail(keys);
        if (_throttle.LockedUntil(keys) is { } until) return new LoginLockedException(until);
        return new LoginRejectedException("Wrong user name or password.");
    }
}

public class LoginRejectedException : Exception
{
    public LoginRejectedException(string message, int? attemptsLeft = null) : base(message)
    {
        AttemptsLeft = attemptsLeft;
    }

    public int? AttemptsLeft { get; }
}

public class LoginLockedException : Exception
{
    public LoginLockedException(DateTimeOffset until) : base("Too many wrong tries. Wait a minute and try again.")
    {
        Until = until;
    }

    public DateTimeOffset Until { get; }
}
