/*
 * Fills in business dates, sale shift links and expense categories on existing ledger rows that
 * lack them, and returns how many fields it set. Work periods are dated and saved first, so
 * journal entries can take their period's date. Shift and category changes are kept together in
 * one final save.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Money;

/// <summary>Stamps BusinessDate/ShiftId/ExpenseCategoryId on ledger rows from before they existed.
/// Idempotent: only touches rows still missing the dimension.</summary>
public sealed class LedgerBackfill
{
    private readonly IJalnovoDb _db;

    public LedgerBackfill(IJalnovoDb db) { _db = db; }

    public async Task<int> Run(CancellationToken ct)
    {
        TimeZoneInfo tz = await BusinessDates.Zone(_db, ct);
        int n = 0;

        var pending = await _db.WorkPeriods.Where(p => p.BusinessDate == null).ToListAsync(ct);
        foreach (var period in pending)
            period.BusinessDate = BusinessDates.Of(period.OpenedAt, tz);

        n += pending.Count;
        // The save must come before the next query. That query reads periods untracked from the
        // database, so unsaved dates would show as null.
        if (pending.Count > 0)
            await _db.SaveChangesAsync(ct);

        var byId = await _db.WorkPeriods.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.BusinessDate, ct);
        var journals = await _db.JournalEntries.Where(e => e.BusinessDate == null).ToListAsync(ct);
        foreach (var e in journals)
        {
            // A linked period's date wins. An unknown or undated period falls back to the entry's
            // own Date in the business zone.
            e.BusinessDate = (e.WorkPeriodId is Guid w ? byId.GetValueOrDefault(w) : null) ?? BusinessDates.Of(e.Date, tz);
        }

        n += journals.Count;

        var sales = await _db.JournalEntries.Where(e => e.SourceType == "Sale" && e.ShiftId == null).ToListAsync(ct);
        if (sales.Count > 0)
        {
            var tickets = await _db.Tickets.AsNoTracking()
                .Where(k => k.SettledShiftId != null)
                .Select(k => new
                {
                    Id = k.Id.ToString(), k.SettledShiftId
                })
                .ToListAsync(ct);
            var byTicket = tickets.ToDictionary(k => k.Id, k => k.SettledShiftId);

            // Sale entries with no SourceId, or with no matching settled ticket, keep a null
            // ShiftId and are tried again on the next run.
            foreach (var e in sales.Where(s => s.SourceId != null && byTicket.ContainsKey(s.SourceId!)))
            {
                e.ShiftId = byTicket[e.SourceId!]; n++;
            }
        }

        var expenses = await _db.LedgerAccounts.Where(a => a.Code == "EXPENSES").Select(a => a.Id)
            .FirstOrDefaultAsync(ct);
        var categories = await _db.ExpenseCategories.AsNoTracking().ToListAsync(ct);
        var lines = await _db.JournalLines.Where(l => l.AccountId == expenses && l.ExpenseCategoryId == null)
            .ToListAsync(ct);
        foreach (var line in lines)
        {
            // Memo must equal a category name, ignoring case. The first match is taken, and an
            // unmatched line stays uncategorised.
            var cat = categories.FirstOrDefault(c => string.Equals(c.Name, line.Memo, StringComparison.OrdinalIgnoreCase));
            if (cat is null)
            {
                continue;
            }

            line.ExpenseCategoryId = cat.Id; n++;
        }

        // If this save fails, only the period dates saved earlier persist.
        await _db.SaveChangesAsync(ct);
        return n;
    }
}
