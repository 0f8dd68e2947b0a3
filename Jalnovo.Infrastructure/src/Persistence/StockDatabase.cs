using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Stock;

namespace Jalnovo.Infrastructure.Persistence;

/// <summary>
/// Row lock on stock items. PostgreSQL uses SELECT ... ORDER BY Id FOR UPDATE for
/// a stable lock order across concurrent edits to the same item set. SQL Server uses UPDLOCK, ROWLOCK.
/// Other providers: no locking.
/// </summary>
public sealed class StockDatabase : IStockDatabase
{
    private readonly JalnovoDbContext db;

    public StockDatabase(JalnovoDbContext db)
    {
        this.db = db;
    }

    public async Task LockItems(IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        // An empty set has nothing to lock, and IN () would be invalid SQL.
        if (itemIds.Count == 0)
        {
            return;
        }

        // Duplicates are dropped so each row is locked once, and the ids are sorted so every
        // caller requests locks in the same order, which avoids deadlocks between overlapping item
        // sets.
        var arr = itemIds.Distinct()
            .Order()
            .Cast<object>()
            .ToArray();
        // Builds {0}, {1}, ... placeholders so ExecuteSqlRawAsync binds each id as a parameter;
        // three ids give "{0}, {1}, {2}".
        var ph = string.Join(", ", arr.Select((_, i) => $"{{{i}}}"));
        var p = db.Database.ProviderName ?? "";

        string? sql;
        if (p.Contains("Npgsql", StringComparison.Ordinal))
        {
            sql = "SELECT \"Id\" FROM \"StockItems\" WHERE \"Id\" IN (" + ph + ") ORDER BY \"Id\" FOR UPDATE";
        }
        else if (p.Contains("SqlServer", StringComparison.Ordinal))
        {
            // No ORDER BY here, so lock order follows the plan SQL Server picks.
            sql = "SELECT [Id] FROM [StockItems] WITH (UPDLOCK, ROWLOCK) WHERE [Id] IN (" + ph + ")";
        }
        else
        {
            sql = null;
        }

        if (sql != null)
        {
            await db.Database.ExecuteSqlRawAsync(sql, arr, ct);
        }
    }
}
