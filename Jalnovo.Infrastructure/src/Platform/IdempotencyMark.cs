using Jalnovo.Domain.Platform;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Jalnovo.Infrastructure.Platform;

/// <summary>
/// Carries the current request's idempotency record into the scope's saves. The host sets <see cref="Record"/>
/// for a request that has an Idempotency-Key; the first save that writes anything also marks the record Ran, in
/// the same save, so a retry after a lost reply knows the work was done even when no reply was stored.
/// </summary>
public sealed class IdempotencyMark : SaveChangesInterceptor
{
    public IdempotencyRecord? Record { get; set; }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Mark(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Mark(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void Mark(DbContext? db)
    {
        if (Record is not { Ran: false } record || db is null) return;
        db.ChangeTracker.DetectChanges();
        // Only the request's own writes count, not the record being saved by itself.
        if (!db.ChangeTracker.Entries().Any(e => e.Entity != record && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
            return;
        var entry = db.Entry(record);
        record.Ran = true;
        if (entry.State == EntityState.Detached)
        {
            entry.State = EntityState.Unchanged;
            entry.Property(r => r.Ran).IsModified = true;
        }
    }
}
