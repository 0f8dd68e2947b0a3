namespace Jalnovo.Application.Reports;

/// <summary>
/// The period a report reads: the calendar window being summarised, the work periods in it and the
/// instants that bound it. PeriodIds is the set that list-shaped reports match their WorkPeriodId
/// against.
/// </summary>
/// <param name="HasOpenPeriod">A period in the window has no close yet, so the day's figures are still
/// being made.</param>
public sealed record ReportPeriod(
    IReadOnlyList<Guid> PeriodIds,
    DateOnly From,
    DateOnly To,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool HasOpenPeriod,
    string Label)
{
    /// <summary>
    /// Both ends are included, so a window of one day has From equal to To and still holds that
    /// date.
    /// </summary>
    public bool Contains(DateOnly date) => date >= From && date <= To;
}
