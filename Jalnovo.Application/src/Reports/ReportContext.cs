using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Money;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>What a generator works with: the filters, the resolved period, and a couple of
/// lookup maps (name, role and terminal, by id) so no generator repeats the same queries.</summary>
public sealed class ReportContext
{
    private ReportContext(IJalnovoDb db, ReportFilters filters, ReportPeriod period, TimeZoneInfo zone,
        DateTimeOffset now, string business, string currency,
        IReadOnlyDictionary<Guid, (string Name, string Role)> users,
        IReadOnlyDictionary<Guid, string> terminals)
    {
        Db = db; Filters = filters; Period = period; Zone = zone; Now = now;
        Business = business; Currency = currency; Users = users; Terminals = terminals;
    }

    public IJalnovoDb Db { get; }
    public ReportFilters Filters { get; }
    public ReportPeriod Period { get; }
    public TimeZoneInfo Zone { get; }
    public DateTimeOffset Now { get; }
    public string Business { get; }
    public string Currency { get; }
    public IReadOnlyDictionary<Guid, (string Name, string Role)> Users { get; }
    public IReadOnlyDictionary<Guid, string> Terminals { get; }

    /// <summary>Whether open periods count: only when the period has one, and then as the
    /// filters say (default: include them).</summary>
    public bool IncludeOpen => Period.HasOpenPeriod && (Filters.IncludeOpen ?? true);

    /// <summary>A user's display name, "" when unknown or missing.</summary>
    public string UserName(Guid? id) => id is { } g && Users.TryGetValue(g, out var u) ? u.Name : "";

    /// <summary>A user's role, "" when unknown.</summary>
    public string RoleOf(Guid id) => Users.TryGetValue(id, out var u) ? u.Role : "";

    /// <summary>A terminal's name, "" when unknown or missing.</summary>
    public string TerminalName(Guid? id) => id is { } g && Terminals.TryGetValue(g, out var n) ? n : "";

    /// <summary>A stored instant converted to the business timezone, for display.</summary>
    public DateTimeOffset Local(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Zone);

    /// <summary>Builds a context from validated filters: the business, the user and terminal
    /// lookups, and the period the filters resolve to.</summary>
    public static async Task<ReportContext> Create(IJalnovoDb db, ReportFilters filters, TimeProvider clock, CancellationToken ct)
    {
        var zone = await BusinessDates.Zone(db, ct);
        var now = clock.GetUtcNow();
        var settings = await SettingsRegistry.Load(db, ct);

        var period = await ResolvePeriod(db, filters, zone, now, ct);

        // A user without a role maps to "", which matches the lookup methods.
        var users = await db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.Name, Role = u.Role != null ? u.Role.Name : "" })
            .ToDictionaryAsync(u => u.Id, u => (u.Name, u.Role), ct);
        var terminals = await db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        return new ReportContext(db, filters, period, zone, now,
            settings.String("business.name"), settings.String("business.currency"), users, terminals);
    }

    /// <summary>The clock's current period (the newest open one, or the newest closed one),
    /// an explicit <see cref="ReportFilters.WorkPeriodId"/>, or the date range the filters name.</summary>
    public static async Task<ReportPeriod> ResolvePeriod(IJalnovoDb db, ReportFilters f, TimeZoneInfo zone,
        DateTimeOffset now, CancellationToken ct)
    {
        // All periods are loaded into memory so that the derived End and Date can use now and the
        // zone.
        var periods = (await db.WorkPeriods.AsNoTracking()
                .Select(p => new { p.Id, p.OpenedAt, p.ClosedAt, p.BusinessDate, p.IsOpen })
                .ToListAsync(ct))
            .Select(p => new
            {
                p.Id, p.OpenedAt, End = p.ClosedAt ?? now,
                Date = p.BusinessDate ?? BusinessDates.Of(p.OpenedAt, zone), p.IsOpen,
            })
            .OrderBy(p => p.OpenedAt)
            .ToList();

        var today = BusinessDates.Of(now, zone);

        // A date range (explicit, or a quick range) over the operational days.
        DateOnly? fromDate = f.From, toDate = f.To ?? f.From;
        // A quick range replaces any explicit From and To.
        if (f.Quick is { } quick)
        {
            var (a, b) = Range(quick, today);
            fromDate = a; toDate = b;
        }
        if (fromDate is { } from)
        {
            // A missing end date means a single-day range.
            var to = toDate ?? from;
            if (to < from) throw new FieldErrorsException(
                new Dictionary<string, string> { ["to"] = "The end date is before the start date." }, "Some values need fixing.");
            // The difference can be at most 366 days, so one year plus one day is allowed. For
            // example, 1 Jan to 2 Jan of the next year passes in a common year.
            if (to.DayNumber - from.DayNumber > 366) throw new FieldErrorsException(
                new Dictionary<string, string> { ["to"] = "Choose at most a year." }, "Some values need fixing.");

            // Periods are matched on their operational date, not on their instants, so a shift
            // that opens late and closes after midnight still counts for the day it opened.
            var inRange = periods.Where(p => p.Date >= from && p.Date <= to).ToList();
            return new ReportPeriod(
                inRange.Select(p => p.Id).ToList(), from, to,
                inRange.Count > 0 ? Min(inRange.Min(p => p.OpenedAt), Midnight(from, zone)) : Midnight(from, zone),
                inRange.Count > 0 ? Max(inRange.Max(p => p.End), Midnight(to.AddDays(1), zone)) : Midnight(to.AddDays(1), zone),
                inRange.Any(p => p.IsOpen), RangeLabel(from, to));
        }

        // One work period, or the current one: the open one if any, else the newest.
        var cut = f.WorkPeriodId is { } id
            ? periods.FirstOrDefault(p => p.Id == id) ?? throw new NotFoundException("Work period not found.")
            : periods.LastOrDefault(p => p.IsOpen) ?? periods.LastOrDefault();
        if (cut is null)
            return new ReportPeriod([], today, today, Midnight(today, zone), now, false, "No work period yet");

        var label = cut.Date.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + (cut.IsOpen ? " (open)" : "");
        return new ReportPeriod([cut.Id], cut.Date, cut.Date, cut.OpenedAt, cut.End, cut.IsOpen, label);
    }

    /// <summary>The (from, to) dates a week/month enum names, anchored on <paramref name="today"/>.</summary>
    public static (DateOnly From, DateOnly To) Range(QuickRange quick, DateOnly today)
    {
        // Days back to Monday: DayOfWeek has Sunday as 0, so (dow + 6) % 7 maps Monday to 0 and
        // Sunday to 6. A Sunday goes back 6 days to the Monday before it.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var firstOfMonth = new DateOnly(today.Year, today.Month, 1);
        return quick switch
        {
            QuickRange.Today => (today, today),
            QuickRange.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            QuickRange.ThisWeek => (monday, today),
            QuickRange.LastWeek => (monday.AddDays(-7), monday.AddDays(-1)),
            QuickRange.ThisMonth => (firstOfMonth, today),
            _ => (firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1)),
        };
    }

    private static string RangeLabel(DateOnly from, DateOnly to) => from == to
        ? from.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : from.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " – "
          + to.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Midnight of an operational date, as an instant.</summary>
    public static DateTimeOffset Midnight(DateOnly date, TimeZoneInfo zone)
    {
        var local = date.ToDateTime(TimeOnly.MinValue);
        // Local midnight of the date, turned into an instant with the zone's offset on that date,
        // so daylight saving shifts are followed.
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
