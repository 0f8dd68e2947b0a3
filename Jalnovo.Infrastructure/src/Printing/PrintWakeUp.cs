using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// Wakes <see cref="PrintDispatcher"/> once a save that queued a job (added, or put back in line) is
/// in the database: at once for a save on its own, at the commit for a save inside a transaction, so
/// the dispatcher never looks before the job can be seen. One singleton serves every context.
/// </summary>
public sealed class PrintWakeUp : SaveChangesInterceptor, IDbTransactionInterceptor
{
    private readonly SemaphoreSlim _signal = new(0, 1);
    // Contexts whose saved jobs wait for their transaction's commit.
    private readonly ConditionalWeakTable<DbContext, object> _pending = new();

    public void Wake()
    {
        // One pending signal is enough: the dispatcher's next pass takes every due job.
        lock (_signal)
            if (_signal.CurrentCount == 0) _signal.Release();
    }

    /// <summary>Waits for a wake-up or until <paramref name="timeout"/>; true when woken.</summary>
    public Task<bool> Wait(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Note(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Note(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Saved(eventData.Context);
        return result;
    }

    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        Saved(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData) => Committed(eventData.Context);

    public Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Committed(eventData.Context);
        return Task.CompletedTask;
    }

    public void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData) => Forget(eventData.Context);

    public Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Forget(eventData.Context);
        return Task.CompletedTask;
    }

    private void Note(DbContext? db)
    {
        if (db is null) return;
        db.ChangeTracker.DetectChanges();
        // A failed attempt stays Queued without its status changing: only new and re-queued jobs count.
        if (db.ChangeTracker.Entries<PrintJob>().Any(e => e.Entity.Status == PrintJobStatus.Queued
                && (e.State == EntityState.Added || e.State == EntityState.Modified && e.Property(j => j.Status).IsModified)))
            _pending.AddOrUpdate(db, this);
    }

    private void Saved(DbContext? db)
    {
        // Inside a caller's transaction the job is not visible yet: the commit wakes the dispatcher.
        if (db is not null && db.Database.CurrentTransaction is null) Committed(db);
    }

    private void Committed(DbContext? db)
    {
        if (db is not null && _pending.Remove(db)) Wake();
    }

    private void Forget(DbContext? db)
    {
        if (db is not null) _pending.Remove(db);
    }
}
