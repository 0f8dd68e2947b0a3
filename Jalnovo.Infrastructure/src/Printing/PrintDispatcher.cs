using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// The print worker: runs <see cref="PrintJobProcessor"/> in a scope of its own whenever
/// <see cref="PrintWakeUp"/> says a job was queued, when the next retry falls due, and once a minute
/// in any case (jobs queued before a restart, or saved by another process).
/// </summary>
public sealed class PrintDispatcher(IServiceScopeFactory scopes, PrintWakeUp wakeUp, TimeProvider clock,
    ILogger<PrintDispatcher> log) : BackgroundService
{
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = Idle;
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                var next = await scope.ServiceProvider.GetRequiredService<PrintJobProcessor>().Run(stoppingToken);
                if (next is { } due)
                    wait = TimeSpan.FromTicks(Math.Clamp((due - clock.GetUtcNow()).Ticks, 0, Idle.Ticks));
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Printing the queue failed; trying again in {Wait}", wait);
            }

            try
            {
                await wakeUp.Wait(wait, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
