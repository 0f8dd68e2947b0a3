using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Auth;

public sealed class PinAuthenticator(
    IJalnovoDb db,
    IPinHasher hasher,
    IAuditLog audit,
    TimeProvider clock)
{
    public async Task<User> Authenticate(Guid terminalId, string pin, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, ct)
            ?? throw new UnauthenticatedException("This device is not a registered terminal.");

        // The lock is checked before the PIN is looked at. During a lockout, even the right PIN is
        // refused and no new failure is recorded.
        if (terminal.PinLockedUntil is { } until && until > now)
            throw new LoginLockedException(until);

        if (!terminal.Active)
            throw new LoginRejectedException("This terminal is switched off in the admin site.");

        // A malformed PIN comes back as null and counts as a failure, the same as a wrong one.
        var user = await FindUser(pin, ct);

        if (user is not null)
        {
            // A correct PIN clears the count. The lockout is about
            // guessing, not about forgetting.
            await db.PinFailures
                .Where(f => f.TerminalId == terminalId)
                .ExecuteDeleteAsync(ct);

            // A training terminal with no working day open gets one
            // on the first sign-in.
            if (terminal.TrainingMode && db.TrainingMode)
            {
                await OpenTrainingDay(user, terminalId, now, ct);
            }

            return user;
        }

        db.PinFailures.Add(new PinFailure { TerminalId = terminalId, At = now });
        audit.Write(new AuditRecord("auth.pin_failed")
        {
            EntityType = "Terminal",
            EntityId = terminalId.ToString(),
            TerminalId = terminalId,
        });

        var since = now - LoginLockout.Window;
        var recent = await db.PinFailures
            .AsNoTracking()
            .Where(f => f.TerminalId == terminalId && f.At > since)
            .Select(f => f.At)
            .ToListAsync(ct);

        // The failure added above is not saved yet, so the query cannot see it. It is counted here
        // by hand.
        recent.Add(now); // the one we're recording right now

        if (LoginLockout.ShouldLock(recent, now))
        {
            terminal.PinLockedUntil = now + LoginLockout.LockFor;

            audit.Write(new AuditRecord("auth.terminal_locked")
            {
                EntityType = "Terminal",
                EntityId = terminalId.ToString(),
                NewValue = new { terminal.PinLockedUntil, attempts = recent.Count },
                TerminalId = terminalId,
            });

            // The save must come first. ExecuteDeleteAsync runs at once and bypasses the change
            // tracker. Without this save, the pending failure row would be written after the clear
            // and start the next count at one.
            await db.SaveChangesAsync(ct);

            await db.PinFailures
                .Where(f => f.TerminalId == terminalId)
                .ExecuteDeleteAsync(ct);

            throw new LoginLockedException(terminal.PinLockedUntil.Value);
        }

        await db.SaveChangesAsync(ct);

        throw new LoginRejectedException(
            "That PIN is not right.",
            attemptsLeft: LoginLockout.MaxFailures - recent.Count);
    }

    private async Task OpenTrainingDay(
        User user, Guid terminalId, DateTimeOffset now, CancellationToken ct)
    {
        // Any open work period counts, from any terminal.
        var open = await db.WorkPeriods.AnyAsync(w => w.IsOpen, ct);

        if (open)
        {
            return;
        }

        var day = new WorkPeriod
        {
            OpenedAt = now,
            BusinessDate = await BusinessDates.Today(db, clock, ct),
            OpenedByUserId = user.Id,
            OpenedTerminalId = terminalId,
        };

        db.WorkPeriods.Add(day);

        // Two training terminals could reach this together. The unique
        // index makes the loser's save fail rather than quietly opening
        // a second day, so the failure is expected, not a bug, and the
        // persistent one the winner added is what the next sign-in
        // finds in place.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException e) when (e is not DbUpdateConcurrencyException)
        {
            db.Entry(day).State = EntityState.Detached;
        }
    }

    private async Task<User?> FindUser(string pin, CancellationToken ct)
    {
        // A cheap shape check before the hashing. Four to six digits;
        // anything else is not a PIN we issued.
        if (pin.Length is < Pin.MinLength or > Pin.MaxLength || !pin.All(char.IsAsciiDigit))
        {
            return null;
        }

        // The lookup value narrows the search to one candidate. The full hash check then confirms
        // the match.
        var lookup = hasher.Lookup(pin);
        var candidate = await db.Users
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Active && u.PinLookup == lookup, ct);

        return candidate is not null && hasher.Verify(pin, candidate.PinHash)
            ? candidate
            : null;
    }
}
