using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settings;

/// <summary>
/// The business's clock: "now" in the configured business time zone.
/// </summary>
public sealed class BusinessClock(IJalnovoDb db, TimeProvider clock)
{
    /// <summary>The configured business time zone.</summary>
    public async Task<TimeZoneInfo> Zone(CancellationToken ct)
    {
        // The zone is read from settings on every call, so a changed time zone takes effect
        // without a restart.
        var settings = await SettingsRegistry.Load(db, ct);
        return BusinessTimeZone.Find(settings.String("business.timeZone"));
    }

    /// <summary>The current instant, converted to the business time zone.</summary>
    public async Task<DateTimeOffset> Now(CancellationToken ct)
    {
        // Taken in UTC through TimeProvider so tests can pin the instant before conversion.
        var utc = clock.GetUtcNow();
        var zone = await Zone(ct);
        return ToLocal(utc, zone);
    }

    /// <summary>Any instant converted to the business time zone.</summary>
    public static DateTimeOffset ToLocal(DateTimeOffset at, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(at, zone);
}
