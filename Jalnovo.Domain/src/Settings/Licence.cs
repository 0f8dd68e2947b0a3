using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Settings;

/// <summary>A licence for one branch to run Jalnovo.
/// It is the whole contract of use: which business, how many terminals, until when.</summary>
public class Licence : VersionedEntity
{
    /// <summary>The 30 days that come with every install, on two terminals.</summary>
    public const int TrialDays = 30;
    /// <summary>
    /// The trial period itself is TrialDays; this is only the terminal count that goes with it.
    /// </summary>
    public const int TrialTerminals = 2;

    public required string Key { get; set; } = "";
    public string LicenceId { get; set; }

    /// <summary>Whose till this is.</summary>
    public required string BusinessName { get; set; } = "";

    public required string Edition { get; set; } = "";

    /// <summary>How many terminals may work.</summary>
    public int TerminalLimit { get; set; }

    /// <summary>When the licence was issued.</summary>
    public DateTimeOffset? IssuedAt { get; set; }

    /// <summary>When the licence stops working. None means it never expires.
    /// <see cref="LastSeenAt"/> is what stops <see cref="LicencePolicy.Status"/> being fooled by a clock
    /// set backwards.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>The last date support is included.</summary>
    public DateTimeOffset? SupportUntil { get; set; }

    /// <summary>Whether this is the trial that comes with the install.</summary>
    public bool IsTrial { get; set; }

    /// <summary>The last time the licence was checked.</summary>
    public DateTimeOffset? LastCheckedAt { get; set; }

    /// <summary>The latest time seen anywhere.</summary>
    public DateTimeOffset? LastSeenAt { get; set; }
}

/// <summary>Whether a licence may be used.</summary>
public enum LicenceStatus
{
    /// <summary>Nothing to say. <see cref="Licence.ExpiresAt"/> is not in view.</summary>
    Active,
    /// <summary>Under <see cref="LicencePolicy.Warning"/> left.</summary>
    ExpiresSoon,
    /// <summary>Past the expiry date, and the grace period has not run out.</summary>
    Grace,
    /// <summary>The grace period too has ended.</summary>
    Expired,
    /// <summary>No licence at all.</summary>
    None,
    /// <summary>A trial licence that has not reached its expiry date.</summary>
    Trial,
}

/// <summary>
/// Works out licence status against a clock that cannot be wound back past LastSeenAt.
/// </summary>
public static class LicencePolicy
{
    /// <summary>
    /// How long before expiry ExpiresSoon is shown; a trial stays Trial through this window.
    /// </summary>
    public static readonly TimeSpan Warning = TimeSpan.FromDays(14);
    /// <summary>
    /// Days after expiry the till keeps working; at expiry + 14 days the status becomes Expired.
    /// </summary>
    public static readonly TimeSpan Grace   = TimeSpan.FromDays(14);

    /// <summary>The clock you saw last, if it is ahead of this terminal's own one: a till whose date someone
    /// set back gains nothing by it. A clock set <i>forward</i> is taken as it is.</summary>
    public static DateTimeOffset Now(Licence licence, DateTimeOffset clock)
    {
        var seen = licence?.LastSeenAt;
        // Only a later LastSeenAt wins; with none recorded the terminal's clock is used as it is.
        return seen is { } last && last > clock ? last : clock;
    }

    /// <summary>
    /// Expiry 1 June: on 20 May Active, from 18 May to 1 June ExpiresSoon, until 15 June Grace,
    /// then Expired.
    /// </summary>
    public static LicenceStatus Status(Licence licence, DateTimeOffset clock)
    {
        if (licence is null) return LicenceStatus.None;
        var now = Now(licence, clock);
        if (licence.ExpiresAt is not { } expiry)
            return licence.IsTrial ? LicenceStatus.Trial : LicenceStatus.Active;
        // A trial never reports ExpiresSoon; it stays Trial right up to its expiry date.
        if (now < expiry - Warning)
            return licence.IsTrial ? LicenceStatus.Trial : LicenceStatus.Active;
        if (now < expiry)
            return licence.IsTrial ? LicenceStatus.Trial : LicenceStatus.ExpiresSoon;
        // Past expiry, a trial falls into Grace and Expired just as a paid licence does.
        if (now < expiry + Grace) return LicenceStatus.Grace;
        return LicenceStatus.Expired;
    }

    /// <summary>How many days are left of the licence, rounded up, so the day you are in counts as a day
    /// left and a licence that runs out in an hour does not read as "0 days".</summary>
    public static int? DaysLeft(Licence licence, DateTimeOffset clock)
    {
        if (licence?.ExpiresAt is not { } expiry) return null;
        // 0.2 days left reads as 1; once expiry has passed the result is held at 0 rather than
        // going negative.
        return Math.Max(0, (int)Math.Ceiling((expiry - Now(licence, clock)).TotalDays));
    }
}
