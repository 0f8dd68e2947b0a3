using System.Collections.Concurrent;
using Jalnovo.Application.Auth;

namespace Jalnovo.Application.Terminals;

/// <summary>
/// Per-user wrong-code rate limit for terminal pairing. Same rule as login: 5 wrong
/// within 5 minutes → the user's pairing is blocked for 5 minutes (then it auto-clears).
/// In-memory like LoginGuard (single-process).
/// </summary>
public sealed class PairingGuard
{
    public const int MaxWrong = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Block = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<Guid, List<DateTimeOffset>> _wrong = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _blockedUntil = new();
    private TimeProvider clock;

    public PairingGuard(TimeProvider clock)
    {
        this.clock = clock;
    }

    /// <summary>Throws LoginLockedException (same contract as login) when this user is locked.</summary>
    public void EnsureAllowed(Guid userId)
    {
        // An expired entry stays in the map but no longer blocks.
        if (_blockedUntil.TryGetValue(userId, out var until) && until > clock.GetUtcNow())
            throw new LoginLockedException(until);
    }

    public void Wrong(Guid userId)
    {
        var now = clock.GetUtcNow();
        var hits = _wrong.GetOrAdd(userId, _ => new List<DateTimeOffset>());
        lock (hits)
        {
            // Drops hits at least Window old, so a wrong code exactly five minutes later no longer
            // counts toward the limit.
            hits.RemoveAll(t => now - t >= Window);
            hits.Add(now);
            if (hits.Count < MaxWrong) return;
            // The fifth wrong code within Window clears the list, so counting restarts from zero
            // once the block ends.
            hits.Clear();
        }
        // Written after leaving the lock; EnsureAllowed rejects until now + Block, e.g. 12:00
        // blocks until 12:05.
        _blockedUntil[userId] = now + Block;
        throw new LoginLockedException(now + Block);
    }
}
