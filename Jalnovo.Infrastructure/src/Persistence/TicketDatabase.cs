using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Service;

namespace Jalnovo.Infrastructure.Persistence;

// Provider-specific sequencing helpers (receipt and ticket numbers) and SELECT FOR UPDATE row locking.
public sealed class TicketDatabase(JalnovoDbContext db) : ITicketDatabase
{
    private string Provider => db.Database.ProviderName ?? "";

    public async Task<long> NextReceiptNumber(CancellationToken ct)
    {
        if (!db.TrainingMode)
        {
            var next = await FromSequence("ReceiptNumbers", ct);
            if (next is not null)
                return next.Value;
        }

        // Training mode (or an unrecognised provider): take the max across saved tickets and any not-yet-saved entity in this context so numbering
        // stays monotonic even without a sequence.
        var fromDb = await db.Tickets.MaxAsync(t => t.ReceiptNumber, ct) ?? 0;
        // A new ticket with no receipt number counts as 0, so it never raises the result.
        var fromMemory = db
            .ChangeTracker.Entries<Ticket>()
            .Select(e => e.Entity.ReceiptNumber ?? 0)
            .DefaultIfEmpty(0)
            .Max();
        // With no tickets anywhere, both sides are 0 and the first number is 1.
        return Math.Max(Math.Max(fromDb, fromMemory) + 1, 1);
    }

    // Returns the next value of a sequence, or null if this provider has no known
    // mechanism (caller falls back to a computed max).
    private async Task<long?> FromSequence(string sequence, CancellationToken ct)
    {
        string? sql = null;
        if (Provider.Contains("Npgsql", StringComparison.Ordinal))
            sql = $"SELECT nextval('\"{sequence}\"') AS \"Value\"";
        else if (Provider.Contains("SqlServer", StringComparison.Ordinal))
            sql = $"SELECT NEXT VALUE FOR [{sequence}] AS [Value]";
        if (sql is null)
            return null;

        var values = await db.Database.SqlQueryRaw<long>(sql).ToListAsync(ct);
        // A sequence query returns exactly one row; Single throws on any other count.
        return values.Single();
    }

    // Uses the provider's atomic sequence (PostgreSQL sequence / SQL Server SEQUENCE) to avoid collisions
    // under concurrency. Training mode and unrecognised providers fall back to a computed max.
    public async Task<long> NextNumber(CancellationToken ct)
    {
        if (!db.TrainingMode && Provider.Contains("Npgsql", StringComparison.Ordinal))
        {
            var values = await db
                .Database.SqlQueryRaw<long>("SELECT nextval('\"TicketNumbers\"') AS \"Value\"")
                .ToListAsync(ct);
            return values.Single();
        }

        if (!db.TrainingMode && Provider.Contains("SqlServer", StringComparison.Ordinal))
        {
            var values = await db
                .Database.SqlQueryRaw<long>(
                    "SELECT NEXT VALUE FOR [TicketNumbers] AS [Value]"
                )
                .ToListAsync(ct);
            return values.Single();
        }

        // Training mode (or an unrecognised provider): take the max across saved tickets and anything
        // not yet saved in this context; numbering starts above 1000.
        var fromDb = await db.Tickets.MaxAsync(t => (long?)t.Number, ct) ?? 1000;
        var fromMemory = db
            .ChangeTracker.Entries<Ticket>()
            .Select(e => e.Entity.Number)
            .DefaultIfEmpty(0)
            .Max();
        // The 1001 floor also covers tickets whose numbers sit below 1000.
        return Math.Max(Math.Max(fromDb, fromMemory) + 1, 1001);
    }

    public async Task LockRows(IReadOnlyCollection<Guid> ticketIds, CancellationToken ct)
    {
        if (ticketIds.Count == 0)
            return;
        // Sorting the ids makes every caller lock rows in the same order, so two transactions
        // locking overlapping sets wait on each other instead of deadlocking; Distinct keeps
        // duplicate ids out of the IN list.
        var ordered = ticketIds.Distinct().Order().Cast<object>().ToArray();
        // Builds "{0}, {1}, ..." so each id goes in as a parameter rather than as text in the SQL.
        var placeholders = string.Join(", ", ordered.Select((_, i) => $"{{{i}}}"));
        string? sql = null;
        if (Provider.Contains("Npgsql", StringComparison.Ordinal))
            sql =
                $"SELECT \"Id\" FROM \"Tickets\" WHERE \"Id\" IN ({placeholders}) ORDER BY \"Id\" FOR UPDATE";
        else if (Provider.Contains("SqlServer", StringComparison.Ordinal))
            sql =
                $"SELECT [Id] FROM [Tickets] WITH (UPDLOCK, ROWLOCK) WHERE [Id] IN ({placeholders})";

        // On a provider that is neither PostgreSQL nor SQL Server, nothing is locked.
        if (sql is not null)
            await db.Database.ExecuteSqlRawAsync(sql, ordered, ct);
    }
}
