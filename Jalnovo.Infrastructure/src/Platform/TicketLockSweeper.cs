using Jalnovo.Application.Tickets;
using Jalnovo.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovo.Infrastructure.Platform;

/// <summary>Releases ticket locks that have lapsed or whose sitting has ended (<see cref="ReleaseTicketLocks.Stale"/>),
/// every <see cref="Every"/>.</summary>
public sealed class TicketLockSweeper(IServiceScopeFactory scopes, TimeProvider clock, ILogger<TicketLockSweeper> log) : BackgroundService
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Every, clock);
        do
        {
            try
            {
                await Sweep(ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogError(e, "Releasing stale ticket locks failed.");
            }
        } while (await timer.WaitForNextTickAsync(ct));
    }

    /// <summary>One pass over the live tickets and the training ones; answers how many locks it released.</summary>
    public async Task<int> Sweep(CancellationToken ct)
    {
        var released = 0;
        foreach (var training in (bool[])[false, true])
        {
            await using var scope = scopes.CreateAsyncScope();
            scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().TrainingMode = training;
            released += await scope.ServiceProvider.GetRequiredService<ReleaseTicketLocks>().Stale(ct);
        }
        return released;
    }
}
