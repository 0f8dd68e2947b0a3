using System.Linq.Expressions;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Setup;

namespace Jalnovo.Application.Setup;

/// <summary>What the wizard can do to itself before setup is complete. The one trick:
/// you prove you're at the till by typing a token that was never written to the database
/// in the clear — only printed at the console and in a file the server wrote. After that
/// you get a session.</summary>
public sealed class SetupFlow(IJalnovoDb db, SetupGate gate, ISetupTokenFile tokenFile, IAuditLog audit, IPosEvents events, TimeProvider clock)
{
    // Readable over the phone, unambiguous in a pub: no 0/O, no 1/I/L.
    private const string TokenAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public const string SetupActor = "setup";

    public static string NewToken()
    {
        // Eight draws from 31 symbols, split 4-4 for reading aloud, e.g. "K7QM-3XPA".
        var chars = Enumerable.Range(0, 8)
            .Select(_ => TokenAlphabet[RandomNumberGenerator.GetInt32(TokenAlphabet.Length)])
            .ToArray();
        return new string(chars[..4]) + "-" + new string(chars[4..]);
    }

    /// <summary>Uppercase with the hyphen put back, so the operator can type "abcd-2345"
    /// or "ABCD2345" — the hyphen only exists for reading aloud.</summary>
    public static string Canonical(string token)
    {
        var s = new string((token ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Any other length is returned without a hyphen, so it can't match a stored hash made from
        // an eight-character token.
        return s.Length == 8 ? $"{s[..4]}-{s[4..]}" : s;
    }

    /// <summary>Returns the token that unlock will accept, or null once setup is complete.
    /// A token still on file that matches the stored hash is reused; otherwise a new one is
    /// made, its hash stored and the plaintext written to the token file.</summary>
    public async Task<string?> EnsureToken(CancellationToken ct)
    {
        var state = await State(ct);
        if (state.IsComplete) return null;

        var onFile = tokenFile.Read() is { } read ? Canonical(read) : null;
        // Reuse only when the file and the stored hash agree, so a restart shows the same token; a
        // hand-edited or stale file falls through and gets a fresh token.
        if (onFile is not null && state.TokenHash == SecureTokens.Hash(onFile)) return onFile;

        var token = NewToken();
        state.TokenHash = SecureTokens.Hash(token);
        state.TokenCreatedAt = clock.GetUtcNow();
        // A new token clears the wrong-guess count so earlier misses don't carry over to it.
        state.FailedAttempts = 0;
        // The hash is saved before the file is written, so a failed save never leaves a plaintext
        // on disk that unlock would reject.
        await db.SaveChangesAsync(ct);
        // The file is what makes zero-config self-hosting work.
        tokenFile.Write(token);
        return token;
    }

    /// <summary>Wrong token → counted, and five wrong ones lock the whole wizard.</summary>
    public async Task<string> Unlock(string token, CancellationToken ct)
    {
        var state = await State(ct);
        if (state.IsComplete) throw new ConflictException("Setup is already complete.", "setup_complete");

        var now = clock.GetUtcNow();
        if (state.LockedUntil is { } until && until > now) throw new LoginLockedException(until);

        // The typed token is canonicalised before hashing, so "abcd2345" matches a stored hash of
        // "ABCD-2345". A missing hash never unlocks.
        if (state.TokenHash is null || SecureTokens.Hash(Canonical(token)) != state.TokenHash)
        {
            state.FailedAttempts++;
            // Counted after the increment: the fifth wrong token gives left = 0 and locks instead
            // of saying "0 tries left".
            var left = 5 - state.FailedAttempts;
            if (left <= 0)
            {
                // The counter resets when the lock starts, so after the lock expires the operator
                // gets five fresh tries, not one.
                state.FailedAttempts = 0;
                state.LockedUntil = now + SetupState.LockTime;
                await db.SaveChangesAsync(ct);
                throw new LoginLockedException(state.LockedUntil.Value);
            }
            await db.SaveChangesAsync(ct);
            throw new DomainException($"That isn't the setup token. It's printed in the server's console and in {tokenFile.Path}. {left} tries left.", "setup_token_wrong");
        }

        state.FailedAttempts = 0;
        state.LockedUntil = null;

        // Only the session's hash is stored; the plaintext goes to the caller once. A new unlock
        // replaces any earlier session.
        var session = SecureTokens.New(32);
        state.SessionHash = SecureTokens.Hash(session);
        await db.SaveChangesAsync(ct);
        return session;
    }

    /// <summary>The middleware's check: a live session on an unfinished setup.</summary>
    public async Task<bool> IsSession(string? session, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(session)) return false;
        var hash = SecureTokens.Hash(session);
        // Reads untracked so a per-request check doesn't attach the state row; a completed setup
        // never matches.
        return await db.SetupStates.AsNoTracking().AnyAsync(s => s.CompletedAt == null && s.SessionHash == hash, ct);
    }

    public async Task RequireSession(string? session, CancellationToken ct)
    {
        var state = await State(ct);
        if (state.IsComplete) throw new ConflictException("Setup is already complete.", "setup_complete");
        if (string.IsNullOrEmpty(session) || state.SessionHash != SecureTokens.Hash(session))
            throw new UnauthenticatedException("Enter the setup token first.");
    }

    public async Task<SetupStatusDto> Status(string? session, CancellationToken ct)
    {
        var state = await State(ct);
        var unlocked = !state.IsComplete && !string.IsNullOrEmpty(session)
            && state.SessionHash == SecureTokens.Hash(session);

        // Progress and business details are only revealed to a caller holding the session.
        var progress = unlocked ? await db.SetupProgress.AsNoTracking().ToListAsync(ct) : [];
        var steps = SetupSteps.All
            .Select(k => { var p = progress.FirstOrDefault(x => x.Step == k); return new SetupStepDto(k, p?.Status.ToString() ?? "Todo", p?.Summary); })
            .ToList();
        // A lock time already in the past is reported as no lock.
        var lockedUntil = state.LockedUntil is { } l && l > clock.GetUtcNow() ? state.LockedUntil : null;

        return new SetupStatusDto(state.IsComplete, unlocked, lockedUntil, steps,
            steps.FirstOrDefault(s => s.Status == "Todo")?.Key,
            unlocked ? state.BusinessType : null,
            unlocked ? (await SettingsRegistry.Load(db, ct)).String("business.name") is { Length: > 0 } name ? name : null : null);
    }

    /// <summary>Records one step's outcome. The Summary is the operator's own label for what
    /// they did, kept to 500 characters.</summary>
    public async Task Mark(string step, SetupStepStatus status, string? summary, CancellationToken ct)
    {
        if (!SetupSteps.All.Contains(step)) throw new NotFoundException("No such step.");
        if (status == SetupStepStatus.Skipped && !SetupSteps.Skippable.Contains(step))
            throw new DomainException("This step can't be skipped.", "setup_not_skippable");

        // One row per step: marking again overwrites status, summary and time.
        var p = await db.SetupProgress.FirstOrDefaultAsync(x => x.Step == step, ct)
                ?? db.SetupProgress.Add(new SetupProgress { Step = step }).Entity;
        p.Status = status;
        // A 600-character summary is stored as its first 500; null stays null.
        p.Summary = summary?.Length > 500 ? summary[..500] : summary;
        p.At = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Completes setup once the required steps are done, then publishes the event.</summary>
    public async Task Finish(CancellationToken ct)
    {
        var state = await State(ct);
        if (state.IsComplete) throw new ConflictException("Setup is already complete.", "setup_complete");

        var done = await db.SetupProgress.Where(p => p.Status == SetupStepStatus.Done).Select(p => p.Step).ToListAsync(ct);
        // Only these three must be Done; the other steps may stay open or skipped.
        var missing = new[] { "business", "admin", "licence" }.Where(s => !done.Contains(s)).ToList();
        if (missing.Count > 0)
            throw new DomainException($"Finish these steps first: {string.Join(", ", missing.Select(Title))}.", "setup_steps_missing");

        state.CompletedAt = clock.GetUtcNow();
        // Clearing both hashes means neither the old token nor the session can match again.
        state.TokenHash = null;
        state.SessionHash = null;
        audit.Write(new AuditRecord("setup.completed", null, null, null, new { done }, null, null, null, SetupActor));
        // The audit record is written before the save so it is stored with the completion; the
        // gate opens only after the save succeeds.
        await db.SaveChangesAsync(ct);
        gate.Set(true);
        // The plaintext is useless once the hash is gone, and its presence after setup invites
        // someone to "unlock" again by re-reading the install directory.
        tokenFile.Delete();
        // Published last so listeners only hear of a completion that is saved.
        await events.Publish("setup.completed", new { state.CompletedAt }, ct);
    }

    public static string Title(string step) => step switch
    {
        "business" => "Your business",
        "admin" => "First admin and PIN",
        "devices" => "Terminals and printers",
        "menu" => "Import the menu",
        "stock" => "Opening stock count",
        _ => "Licence key",
    };

    // -- shared -------------------------------------------------------------

    public async Task<SetupState> State(CancellationToken ct)
    {
        // The lowest Id row is the one setup state; the first call creates it.
        var state = await db.SetupStates.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        if (state is not null) return state;
        state = db.SetupStates.Add(new SetupState()).Entity;
        await db.SaveChangesAsync(ct);
        return state;
    }

    /// <summary>True until setup has been completed.</summary>
    public static async Task<bool> InProgress(IJalnovoDb db, CancellationToken ct)
        => !await db.SetupStates.AsNoTracking().AnyAsync(s => s.CompletedAt != null, ct);
}
