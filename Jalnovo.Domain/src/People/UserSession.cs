using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// A staff member's working session at a terminal — started when they sign in, ended when they
/// sign out (or when it expires or goes idle). It is the answer to "who is here?": a
/// session is active while it has not ended, has not expired and has been seen recently,
/// and the tickets they hold are theirs to work.
/// </summary>
public class UserSession : Entity
{
    /// <summary>How long a session lives before a new sign-in is needed.</summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(12);

    public Guid UserId { get; set; }
    public Guid TerminalId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Idleness is judged from this value. With a 15-minute limit, a session last seen at 10:00
    /// reads "idle" from exactly 10:15.
    /// </summary>
    public DateTimeOffset LastSeenAt { get; set; }
    /// <summary>
    /// This is normally StartedAt plus MaxLifetime (12 h). At this exact instant EndReasonAt
    /// already reports "expired", even if the session was seen recently.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Once set, this takes precedence over expiry and idleness when the reason is shown.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>Why a session stopped — for the session list's one-line audit, not logic. Values used
    /// include "logout" (sign out), "expired" (ExpiresAt passed) and "idle" (too long unseen).
    /// <see cref="EndReasonAt"/> computes the reason to show at read time. Null when the
    /// session is active.</summary>
    public string? EndReason { get; set; }

    /// <summary>The reason to SHOW for a session as of <paramref name="now"/> — every reader calls
    /// this rather than open-coding it. An ended session shows its own reason (fallback "logout");
    /// otherwise the current wall-clock reason — expiry outranks idleness; null for active
    /// sessions.</summary>
    public string? EndReasonAt(DateTimeOffset now, TimeSpan idleLimit) =>
        EndedAt is not null ? EndReason ?? "logout"
        : now >= ExpiresAt ? "expired"
        : now - LastSeenAt >= idleLimit ? "idle"
        : null;
}
