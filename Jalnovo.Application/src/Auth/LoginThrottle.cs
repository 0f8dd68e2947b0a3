using System.Collections.Concurrent;

namespace Jalnovo.Application.Auth;

/// <summary>
/// Too many wrong sign-in attempts in a short time locks the account
/// for a while.
///
/// Counted against both the account and the source address. Counting
/// the account alone is the attack; counting only the address lets
/// someone who knows a name move the lockout onto everyone nearby.
/// </summary>
public sealed class LoginThrottle(TimeProvider clock)
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public const int MaxFailures = 10;

    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _failures = new();

    /// <summary>
    /// Trimmed and lower-cased, so " Anna" and "anna" share one failure count.
    /// </summary>
    public static string UserKey(string userName) => "user:" + userName.Trim().ToLowerInvariant();
    /// <summary>
    /// Every request without an address shares the single "ip:unknown" count.
    /// </summary>
    public static string IpKey(string? ip) => "ip:" + (ip ?? "unknown");

    /// <summary>
    /// When the sign-in may be tried again. Null when it is not
    /// locked.
    /// </summary>
    public DateTimeOffset? LockedUntil(params string[] keys)
    {
        var now = clock.GetUtcNow();
        DateTimeOffset? until = null;

        // With several keys, the latest reopen time wins. The sign-in stays shut until every key
        // has room again.
        foreach (var key in keys)
        {
            if (!_failures.TryGetValue(key, out var recent))
            {
                continue;
            }

            lock (recent)
            {
                // Old entries are pruned only when a key is read. Fail alone never shrinks a list.
                recent.RemoveAll(t => t <= now - Window);

                if (recent.Count < MaxFailures)
                {
                    continue;
                }

                // The oldest of the ones still counted is the one
                // that opens the window again.
                var reopens = recent[^MaxFailures] + Window;

                if (until is null || reopens > until)
                {
                    until = reopens;
                }
            }
        }

        return until;
    }

    public void Fail(params string[] keys)
    {
        var now = clock.GetUtcNow();

        foreach (var key in keys)
        {
            // The list itself is the lock object. Every read and write of its contents must hold
            // it, because List is not thread-safe.
            var list = _failures.GetOrAdd(key, _ => []);

            lock (list)
            {
                list.Add(now);
            }
        }
    }

    /// <summary>
    /// This drops one key only. A success should clear the user key without wiping the shared
    /// address count.
    /// </summary>
    public void Clear(string key) => _failures.TryRemove(key, out _);

    public void Reset() => _failures.Clear();
}
