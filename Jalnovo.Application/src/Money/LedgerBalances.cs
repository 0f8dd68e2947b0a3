using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain;

namespace Jalnovo.Application.Money;

/// <summary>A ledger-derived balance, computed straight from the journal.</summary>
public static class LedgerBalances
{
    /// <summary>Closing balance of one account as of <paramref name="upTo"/>:
    /// Debit − Credit over every line of every entry dated on or before
    /// <paramref name="upTo"/>. No opening-balance seeding and no
    /// <c>BusinessDate</c> lower bound.</summary>
    public static async Task<decimal> Balance(
        IJalnovoDb db, string accountCode, DateOnly upTo, CancellationToken ct) =>
        await db.JournalLines.AsNoTracking()
            .Where(l => l.Account.Code == accountCode)
            .Join(db.JournalEntries,
                l => l.JournalEntryId, e => e.Id,
                (l, e) => new { l.Debit, l.Credit, e.BusinessDate })
            .Where(x => x.BusinessDate <= upTo)
            .SumAsync(x => x.Debit - x.Credit, ct);
}
