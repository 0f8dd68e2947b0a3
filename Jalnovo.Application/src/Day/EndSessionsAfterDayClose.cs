using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Day;

/// <summary>Ends the sessions still open once the logout warning after a day close has run out.</summary>
public sealed class EndSessionsAfterDayClose
{
    private readonly IJalnovoDb db;
    private readonly TimeProvider clock;

    public EndSessionsAfterDayClose(IJalnovoDb db, TimeProvider clock)
    {
        this.db = db;
        this.clock = clock;
    }

    /// <summary>
    /// Returns the number of sessions ended across all the periods handled in this run.
    /// </summary>
    public async Task<int> Run(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // Only periods closed at least the warning period ago are due; with 60 seconds, a close at
        // 18:00:00 is due from 18:01:00.
        var due = now - CloseWorkPeriod.LogoutWarning;

        // Several days may have closed since the last run; each is handled once, marked by
        // SessionsEndedAt.
        var periods = await db.WorkPeriods
            .Where(w => !w.IsOpen && w.SessionsEndedAt == null && w.ClosedAt != null && w.ClosedAt <= due)
            .ToListAsync(ct);

        var ended = 0;
        foreach (var period in periods)
        {
            // Only the sessions that were alive at that close: a day reopened since then is not
            // this period's to end.
            ended += await db.UserSessions
                .Where(s => s.EndedAt == null && s.StartedAt <= period.ClosedAt)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(s => s.EndedAt, now)
                    .SetProperty(s => s.EndReason, "day_closed"), ct);
            // The bulk update is already written; this mark is saved after the loop, so a failure
            // before that save lets the period be handled again.
            period.SessionsEndedAt = now;
        }

        if (periods.Count > 0) await db.SaveChangesAsync(ct);
        return ended;
    }
}
