using System.Security.Cryptography;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Setup;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Setup;

/// <summary>Recover an admin who can't sign in, through the server itself.</summary>
/// <remarks>
/// <para><c>reset-admin</c> on the server mints a one-hour code and writes it out through the
/// setup token file; this is where it gets spent.</para>
/// <para>Recovering a password changes who can get in, so the reset is written to the audit
/// log.</para>
/// </remarks>
public sealed class AdminRecovery(IJalnovoDb db, ISetupTokenFile tokenFile,
    IPinHasher hasher, IAuditLog audit, TimeProvider clock)
{
    public const string Actor = "recovery";

    /// <summary>How long the code minted on the server stays spendable.</summary>
    public static readonly TimeSpan Lasts = TimeSpan.FromHours(1);

    /// <summary>The server mints a code and hands it back.</summary>
    /// <remarks>
    /// Only the hash is kept, minting again supersedes the old code and clears the lockout, and
    /// the code is written to the token file.
    /// </remarks>
    public async Task<string> Issue(CancellationToken ct)
    {
        // The setup state is a single row, and ordering by Id makes every read pick the same row.
        var s = await db.SetupStates.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        if (s?.IsComplete != true)
        {
            throw new ConflictException(
                "Setup isn't finished: open /setup with the setup token instead.", "setup_required");
        }

        var token = SetupFlow.NewToken();
        s.TokenHash = SecureTokens.Hash(token);
        s.TokenCreatedAt = clock.GetUtcNow();
        // Minting a new code also lifts any lockout, so whoever runs the server command can always
        // start over.
        s.FailedAttempts = 0;
        s.LockedUntil = null;
        await db.SaveChangesAsync(ct);
        tokenFile.Write(token);
        return token;
    }

    /// <summary>Swaps one admin's password in exchange for the code off the server.</summary>
    /// <remarks>
    /// <para>Five wrong codes lock recovery for a while. A valid code is spent on first use.</para>
    /// <para>When the client doesn't say which admin, the first active admin-site user by name
    /// is taken.</para>
    /// </remarks>
    public async Task<string> Recover(RecoverAdminRequest r, CancellationToken ct)
    {
        var state = await db.SetupStates.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        var now = clock.GetUtcNow();
        // An expired code is reported as no reset at all, the same as a spent one, so the server
        // has to mint a new one.
        if (state?.IsComplete != true || state.TokenHash == null || state.TokenCreatedAt is not { } made ||
            now - made > Lasts)
        {
            throw new DomainException(
                "There is no reset waiting. Run `JalnovoServer reset-admin` on the server first.",
                "recovery_none");
        }

        // The lock is checked before the code is compared, so while recovery is locked even the
        // right code is refused.
        if (state.LockedUntil is { } lockedUntil && lockedUntil > now)
        {
            throw new LoginLockedException(lockedUntil);
        }

        // The code is canonicalised before hashing, so it is compared against the stored hash and
        // never against plain text. Ordinal comparison keeps the match exact.
        if (!string.Equals(SecureTokens.Hash(SetupFlow.Canonical(r.Token)), state.TokenHash, StringComparison.Ordinal))
        {
            // The count is saved before the throw, so a wrong guess still uses up a try even
            // though no reset happens.
            state.FailedAttempts++;
            if (state.FailedAttempts >= 5)
            {
                // The count goes back to zero when the lock starts, so after the lockout ends
                // there are five fresh tries, not one.
                state.FailedAttempts = 0;
                state.LockedUntil = now + SetupState.LockTime;
                await db.SaveChangesAsync(ct);
                throw new LoginLockedException(state.LockedUntil.Value);
            }

            await db.SaveChangesAsync(ct);
            throw new DomainException(
                $"That isn't the token `reset-admin` printed. {5 - state.FailedAttempts} tries left.",
                "setup_token_wrong");
        }

        if ((r.Password ?? "").Length < Staff.StaffAccess.MinPasswordLength)
        {
            throw new FieldErrorsException(
                new Dictionary<string, string> { ["password"] = $"At least {Staff.StaffAccess.MinPasswordLength} characters." },
                "Some values need fixing.");
        }

        var name = (r.UserName ?? "").Trim().ToLowerInvariant();
        // With a blank name, ordering by UserName makes the pick predictable: the alphabetically
        // first active admin-site user.
        var user = await db.Users.Include(u => u.Role)
            .Where(u => u.Active && u.UserName != null && u.Role.CanUseAdminSite &&
                        (name == "" || u.UserName == name))
            .OrderBy(u => u.UserName)
            .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("No active admin-site user by that name.", "recovery_user");

        user.PasswordHash = hasher.Hash(r.Password);
        user.FailedAttempts = 0;
        user.LockedUntil = null;

        // One use, and whatever is let in that way is logged like any other write.
        state.TokenHash = null;
        state.TokenCreatedAt = null;
        audit.Write(new AuditRecord("admin.password_reset", nameof(User), user.Id.ToString(), null,
            new { user.UserName }, null, user.Id, null, Actor));

        await db.SaveChangesAsync(ct);
        // The token file is deleted only after the save succeeds, so a failed save leaves the code
        // both on disk and spendable.
        tokenFile.Delete();
        return user.UserName!;
    }
}
