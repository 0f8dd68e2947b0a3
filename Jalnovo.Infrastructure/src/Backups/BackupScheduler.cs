using Jalnovo.Application.Backups;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Jalnovo.Infrastructure.Backups;

/// <summary>Takes the day's backups at the settings' time, and at the second time when one is set, in the
/// server's local time. Off when Jalnovo:Backups:Nightly is false.</summary>
public sealed class BackupScheduler(BackupEngine engine, IOptions<JalnovoOptions> options, TimeProvider clock,
    ILogger<BackupScheduler> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!options.Value.Backups.Nightly) return;
        while (!ct.IsCancellationRequested)
        {
            var now = clock.GetLocalNow();
            var due = Next(engine.Settings(), now);
            // The settings may change while it waits, so it looks again at least once a minute.
            var wait = due - now;
            await Task.Delay(wait < TimeSpan.FromMinutes(1) ? wait : TimeSpan.FromMinutes(1), clock, ct);
            if (clock.GetLocalNow() < due) continue;
            try
            {
                await engine.Run(BackupReason.Scheduled, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The engine keeps the failure for the backup health.
                log.LogError(e, "The scheduled backup failed.");
            }
        }
    }

    /// <summary>The first of the backup times after <paramref name="now"/>.</summary>
    public static DateTimeOffset Next(BackupSettingsDto settings, DateTimeOffset now) =>
        new[] { settings.Time, settings.SecondTime }
            .Select(t => TimeOnly.TryParseExact(t?.Trim(), "HH:mm", out var at) ? new DateTimeOffset(now.Date + at.ToTimeSpan(), now.Offset) : (DateTimeOffset?)null)
            .OfType<DateTimeOffset>()
            .Select(at => at > now ? at : at.AddDays(1))
            .DefaultIfEmpty(now.AddDays(1))
            .Min();
}
