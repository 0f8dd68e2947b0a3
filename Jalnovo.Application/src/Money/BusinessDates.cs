using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Money;

/// <summary>
/// The business date - the calendar date ordinary activity is booked against. A work period is booked on one.
///
/// It is a calendar date, not an instant, reckoned in the time zone configured in the settings.
/// </summary>
public static class BusinessDates
{
    /// <summary>The zone business dates are reckoned in - the configured one.</summary>
    public static async Task<TimeZoneInfo> Zone(IJalnovoDb db, CancellationToken ct)
    {
        var settings = await Settings.SettingsRegistry.Load(db, ct);
        // The zone is read from the settings on every call, so a change to business.timeZone moves
        // every later date computed here.
        return Domain.Settings.BusinessTimeZone.Find(settings.String("business.timeZone"));
    }

    /// <summary>The business date an instant falls on, in <paramref name="zone"/>.</summary>
    public static DateOnly Of(DateTimeOffset at, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, zone).DateTime);

    /// <summary>Today's business date.</summary>
    public static async Task<DateOnly> Today(IJalnovoDb db, TimeProvider clock, CancellationToken ct) =>
        Of(clock.GetUtcNow(), await Zone(db, ct));

    /// <summary>
    /// The date a work period is booked against - its own business date where it says one, else the day it was
    /// opened. Null when there is no such period, so a caller can tell "the period's date" from "unknown".
    /// </summary>
    public static async Task<DateOnly?> OfPeriod(IJalnovoDb db, Guid periodId, CancellationToken ct)
    {
        var period = await db.WorkPeriods.AsNoTracking()
            .Where(p => p.Id == periodId)
            .Select(p => new { p.BusinessDate, p.OpenedAt })
            .FirstOrDefaultAsync(ct);
        if (period is null) return null;
        // A stored BusinessDate wins over the opening instant. A period opened at 23:30 UTC on the
        // 1st falls on the 2nd in a zone at UTC+2.
        return period.BusinessDate ?? Of(period.OpenedAt, await Zone(db, ct));
    }

    /// <summary>Whether a date's books are closed - there are work periods booked against it and all are closed.</summary>
    public static async Task<bool> IsClosed(IJalnovoDb db, DateOnly date, CancellationToken ct)
    {
        var zone = await Zone(db, ct);
        // Every period is loaded, because the date fallback to OpenedAt is reckoned in the
        // configured zone in memory and cannot be filtered in the query.
        var periods = await db.WorkPeriods.AsNoTracking()
            .Select(p => new { p.BusinessDate, p.OpenedAt, p.IsOpen })
            .ToListAsync(ct);

        // The fallback must match OfPeriod and PeriodsOn, so that one period is counted on the
        // same date by all three. A date with no periods is not closed.
        var onThatDate = periods.Where(p => (p.BusinessDate ?? Of(p.OpenedAt, zone)) == date).ToList();
        return onThatDate.Count > 0 && onThatDate.All(p => !p.IsOpen);
    }

    /// <summary>
    /// The periods booked against a date - by their own business date, else by the day they were opened.
    /// </summary>
    public static async Task<List<Guid>> PeriodsOn(IJalnovoDb db, DateOnly date, CancellationToken ct)
    {
        var zone = await Zone(db, ct);
        var periods = await db.WorkPeriods.AsNoTracking()
            .Select(p => new { p.Id, p.BusinessDate, p.OpenedAt })
            .ToListAsync(ct);

        return periods
            .Where(p => (p.BusinessDate ?? Of(p.OpenedAt, zone)) == date)
            .Select(p => p.Id)
            .ToList();
    }

    /// <summary>
    /// The date a transaction is being taken <em>for</em>: today unless the caller names one, and never a date in
    /// the future or further back than the backdate window allows.
    /// </summary>
    public static async Task<DateOnly> Chosen(IJalnovoDb db, TimeProvider clock, DateOnly? date, CancellationToken ct)
    {
        var today = await Today(db, clock, ct);
        var chosen = date ?? today;
        // The future check runs before the window check, so a future date always reports
        // date_future.
        if (chosen > today)
            throw new DomainException("The date can't be in the future.", "date_future");

        var settings = await Settings.SettingsRegistry.Load(db, ct);
        var backdateDays = settings.Int("books.backdateDays");
        // With backdateDays at 7 and today the 10th, the limit is the 3rd, and the 3rd itself is
        // still allowed. A value of zero allows only today.
        var limit = today.AddDays(-backdateDays);
        if (chosen < limit)
            throw new DomainException($"The date can be at most {backdateDays} days back.", "date_too_old");

        return chosen;
    }
}
