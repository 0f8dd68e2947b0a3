namespace Jalnovo.Domain.People;

/// <summary>
/// Decides the PIN sign-in lockout: <see cref="MaxFailures"/> failures inside
/// <see cref="Window"/> lock the terminal for <see cref="LockFor"/>. Pure
/// date arithmetic — no stored flag, so the lock releases by time alone
/// once the window rolls past.
/// </summary>
public static class LoginLockout
{
    /// <summary>Window scanned for failures.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>How long the lock holds.</summary>
    public static readonly TimeSpan LockFor = TimeSpan.FromSeconds(60);

    /// <summary>Failures inside the window needed to open the lock.</summary>
    public const int MaxFailures = 5;

    /// <summary>
    /// True when at least <see cref="MaxFailures"/> of <paramref name="recentFailures"/>
    /// fall within the window ending at <paramref name="now"/>.
    /// </summary>
    public static bool ShouldLock(IEnumerable<DateTimeOffset> recentFailures, DateTimeOffset now) =>
        recentFailures.Count(t => t > now - Window && t <= now) >= MaxFailures;
}
