using Jalnovo.Application.Approvals;
using Jalnovo.Application.Day;
using Jalnovo.Application.Events;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Terminals;
using Jalnovo.Domain.Platform;
using Jalnovo.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovo.Infrastructure.Platform;

/// <summary>
/// The server's small recurring jobs. Every <see cref="Tick"/>: terminals that came or went are published as
/// terminal.status, sessions end once a day close's logout warning has run out, and overdue approval requests
/// expire. Hourly: idempotency records past their lifetime are deleted. Once a day (at start and after local
/// midnight): slip text older than print.keepSlipTextDays is cleared. Each run has a scope of its own; the jobs
/// over training data run once for live rows and once for training rows.
/// </summary>
public sealed class HousekeepingService(IServiceScopeFactory scopes, TerminalPresence presence, TimeProvider clock,
    ILogger<HousekeepingService> log) : BackgroundService
{
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var nextSweep = DateTimeOffset.MinValue;
        DateOnly? clearedOn = null;
        using var timer = new PeriodicTimer(Tick, clock);
        do
        {
            await Job("terminal presence", false, PublishPresence, ct);
            foreach (var training in (bool[])[false, true])
            {
                await Job("ending sessions after a day close", training, (sp, c) => sp.GetRequiredService<EndSessionsAfterDayClose>().Run(c), ct);
                await Job("approval expiry", training, (sp, c) => sp.GetRequiredService<ExpireApprovals>().Run(c), ct);
            }
            if (clock.GetUtcNow() >= nextSweep)
            {
                nextSweep = clock.GetUtcNow().AddHours(1);
                await Job("idempotency sweep", false, (sp, c) =>
                {
                    var cutoff = clock.GetUtcNow() - IdempotencyRecord.Lifetime;
                    return sp.GetRequiredService<JalnovoDbContext>().IdempotencyRecords.Where(r => r.CreatedAt < cutoff).ExecuteDeleteAsync(c);
                }, ct);
            }
            var today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
            if (clearedOn != today)
            {
                clearedOn = today;
                await Job("clearing old slip text", false, ClearSlipText, ct);
            }
        } while (await timer.WaitForNextTickAsync(ct));
    }

    private async Task<int> PublishPresence(IServiceProvider sp, CancellationToken ct)
    {
        var events = sp.GetRequiredService<IPosEvents>();
        var changes = presence.TakeChanges();
        foreach (var (id, online) in changes) await events.Publish("terminal.status", new { id, online }, ct);
        return changes.Count;
    }

    private async Task<int> ClearSlipText(IServiceProvider sp, CancellationToken ct)
    {
        var db = sp.GetRequiredService<JalnovoDbContext>();
        var now = clock.GetUtcNow();
        var cutoff = now.AddDays(-(await SettingsRegistry.Load(db, ct)).Int(SettingsRegistry.PrintKeepSlipTextDays));
        return await db.PrintJobs.Where(j => j.CreatedAt < cutoff && j.SlipClearedAt == null)
            .ExecuteUpdateAsync(u => u.SetProperty(j => j.TextPreview, "").SetProperty(j => j.SlipClearedAt, now), ct);
    }

    private async Task Job(string name, bool training, Func<IServiceProvider, CancellationToken, Task<int>> run, CancellationToken ct)
    {
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().TrainingMode = training;
            await run(scope.ServiceProvider, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.LogError(e, "Housekeeping: {Job} failed.", name);
        }
    }
}
