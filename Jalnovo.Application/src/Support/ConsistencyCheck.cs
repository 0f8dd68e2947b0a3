/*
 * Checks that the stored records agree with each other in three areas: the ledger, settled tickets
 * and stock. Run reads journal lines, settled tickets with their lines and payments, sale journal
 * entries, stock movements and stock levels, all without change tracking, and compares them in
 * memory. Each rule that fails goes through the local Report helper into one shared problem list.
 * RunAsAdmin requires the "settings.manage" permission and then runs the same check.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Support;

/// <summary>The picture the records paint — books in balance, settled tickets matching, stock as the movements say.</summary>
public sealed class ConsistencyCheck
{
    private readonly IJalnovoDb _db;
    private readonly TimeProvider _clock;
    private readonly ICurrentSession? _session;
    private readonly IPermissionService? _permissions;
    public const int MaxListed = 20;

    public ConsistencyCheck(IJalnovoDb db, TimeProvider clock, ICurrentSession? session = null, IPermissionService? permissions = null)
    { _db = db; _clock = clock; _session = session; _permissions = permissions; }

    /// <summary>What the Administrator clicks.</summary>
    public async Task<ConsistencyReport> RunAsAdmin(CancellationToken ct)
    {
        // Session and permissions are optional in the constructor, but this path dereferences
        // both, so it needs them supplied; Run uses neither.
        await _permissions!.Require(_session!.RequireUser(), "settings.manage", null, ct);
        return await Run(ct);
    }

    public async Task<ConsistencyReport> Run(CancellationToken ct)
    {
        var problems = new List<ConsistencyProblem>();

        void Report(string area, IEnumerable<string> details)
        {
            var listed = details.ToList();
            // The cap applies per call, not per area: 25 unbalanced entries give 20 details plus
            // "…and 5 more.", and the three ticket calls can add up to 63 problems between them.
            problems.AddRange(listed.Take(MaxListed).Select(d => new ConsistencyProblem(area, d)));
            if (listed.Count > MaxListed)
                problems.Add(new ConsistencyProblem(area, $"…and {listed.Count - MaxListed} more."));
        }

        // — the ledger: every entry balanced, and the books in balance as a whole.
        var entries = await _db.JournalLines.AsNoTracking()
            .GroupBy(l => l.JournalEntryId)
            .Select(g => new { Entry = g.Key, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit), Lines = g.Count() })
            .ToListAsync(ct);
        // An entry with fewer than two lines is reported even when its sums match, such as one
        // line with debit 0 and credit 0.
        Report("ledger", entries.Where(e => e.Debit != e.Credit || e.Lines < 2)
            .Select(e => $"Journal entry {e.Entry} doesn't balance: debit {e.Debit:0.00}, credit {e.Credit:0.00}."));

        var totalDebit = entries.Sum(e => e.Debit);
        var totalCredit = entries.Sum(e => e.Credit);
        // If every entry balances, the two totals are equal, so this message can appear only
        // alongside per-entry problems.
        if (totalDebit != totalCredit)
            Report("ledger", [$"The trial balance is off by {totalDebit - totalCredit:0.00} (debit {totalDebit:0.00}, credit {totalCredit:0.00})."]);

        // — sales: a ticket settled means its payments cover it, its one sale entry, and a receipt number.
        var tickets = await _db.Tickets.AsNoTracking().Include(t => t.Lines).Include(t => t.Payments)
            .Where(t => t.Status == TicketStatus.Settled).ToListAsync(ct);
        // Counts live sale entries per source id, leaving out both reversing entries and reversed
        // ones; a null source id is grouped under the empty key.
        var saleEntries = (await _db.JournalEntries.AsNoTracking()
                .Where(e => e.SourceType == "Sale" && e.ReversesEntryId == null && e.ReversedByEntryId == null)
                .Select(e => e.SourceId).ToListAsync(ct))
            .GroupBy(id => id ?? "")
            .ToDictionary(g => g.Key, g => g.Count());

        Report("tickets", tickets.Where(t => t.Paid != t.AmountDue)
            .Select(t => $"#{t.Number} is settled for {t.AmountDue:0.00} but its payments come to {t.Paid:0.00}."));
        // A ticket due 12.50 must have exactly one live sale entry, and a ticket due 0 must have
        // none. A ticket with no entry gets 0 from the dictionary.
        Report("tickets", tickets.Select(t => (T: t, Entries: saleEntries.GetValueOrDefault(t.Id.ToString())))
            .Where(x => !(x.Entries == (x.T.AmountDue > 0m ? 1 : 0)))
            .Select(x => $"#{x.T.Number} has {x.Entries} sale journal entries (it should have {(x.T.AmountDue > 0m ? 1 : 0)})."));
        Report("tickets", tickets.Where(t => t.ReceiptNumber is null)
            .Select(t => $"#{t.Number} is settled without a receipt number."));

        // — stock: what's on the shelf is what the movements add up to.
        var moved = (await _db.StockMovements.AsNoTracking()
                .GroupBy(m => new { m.StockItemId, m.LocationId })
                .Select(g => new { g.Key.StockItemId, g.Key.LocationId, Sum = g.Sum(m => m.Quantity) })
                .ToListAsync(ct))
            .ToDictionary(x => (x.StockItemId, x.LocationId), x => x.Sum);
        var levels = await _db.StockLevels.AsNoTracking().ToListAsync(ct);
        // A level with no movements is compared against 0, while movements that have no level row
        // are not checked at all.
        Report("stock", levels.Where(l => l.OnHand != moved.GetValueOrDefault((l.StockItemId, l.LocationId)))
            .Select(l => $"Stock item {l.StockItemId} at {l.LocationId}: on hand {l.OnHand} but its movements add up to {moved.GetValueOrDefault((l.StockItemId, l.LocationId))}."));

        // The entry count comes from grouped journal lines, so an entry with no lines is not
        // counted.
        return new ConsistencyReport(_clock.GetUtcNow(), tickets.Count, entries.Count, totalDebit, totalCredit, problems);
    }
}
