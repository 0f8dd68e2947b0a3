/*
 * Post checks that a draft balances, resolves each line's account code to an active ledger
 * account, stamps a business date and a late flag, and adds the new entry with its lines to the
 * journal-entry set. In training mode it returns an unsaved entry before any account lookup. When
 * the draft reverses an earlier entry, that entry is updated directly in the database to point
 * back at the new one.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;

namespace Jalnovo.Infrastructure.Ledger;

public sealed class LedgerPostingService : ILedgerPostingService
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly TimeProvider _clock;

    public LedgerPostingService(IJalnovoDb db, ICurrentSession session, TimeProvider clock)
    {
        _db = db;
        _session = session;
        _clock = clock;
    }

    public async Task<JournalEntry> Post(JournalEntryDraft draft, CancellationToken ct = default)
    {
        // Runs before the training-mode check, so an unbalanced draft throws even in training
        // mode.
        draft.EnsureBalanced();

        // Training mode: the caller gets a drafted record back, not a persisted one; nothing reaches
        // the ledger.
        if (_db.TrainingMode)
        {
            return new JournalEntry
            {
                Date = draft.Date,
                Memo = draft.Memo,
                SourceType = draft.SourceType,
                SourceId = draft.SourceId
            };
        }

        // Codes are deduplicated, so three lines on two accounts query two codes; every code that
        // is absent or inactive lands in the missing list, and a single exception names them all.
        var codes = draft.Lines.Select(l => l.AccountCode).Distinct().ToList();
        var accounts = await _db.LedgerAccounts
            .Where(a => codes.Contains(a.Code) && a.Active)
            .ToDictionaryAsync(a => a.Code, ct);
        var missing = codes.Where(c => !accounts.ContainsKey(c)).ToList();
        if (missing.Count > 0)
            throw new DomainException($"Unknown or inactive ledger account: {string.Join(", ", missing)}.");

        // Business-date stamping: an explicit date wins, then the hinted work period's business date,
        // then the open work period's business date, then today. The late flag is computed from the
        // resolved business date — never from draft.Date.
        var date =
            draft.BusinessDate
            ?? (draft.WorkPeriodId is { } hint ? await BusinessDates.OfPeriod(_db, hint, ct) : null)
            ?? await _db.WorkPeriods.AsNoTracking().Where(p => p.IsOpen).Select(p => p.BusinessDate).FirstOrDefaultAsync(ct)
            ?? await BusinessDates.Today(_db, _clock, ct);

        var isLate = await BusinessDates.IsClosed(_db, date, ct);

        // Each line's AccountId is looked up by code in the dictionary, which holds every draft
        // code once the missing check has passed. Each line copies the entry's SourceType and
        // SourceId, and CreatedByUserId stays null when the session has no user.
        var entry = new JournalEntry
        {
            Date = draft.Date,
            Memo = draft.Memo,
            SourceType = draft.SourceType,
            SourceId = draft.SourceId,
            CreatedAt = _clock.GetUtcNow(),
            CreatedByUserId = _session.User?.UserId,
            WorkPeriodId = draft.WorkPeriodId,
            ShiftId = draft.ShiftId,
            BusinessDate = date,
            IsLate = isLate,
            ReversesEntryId = draft.ReversesEntryId,
            Lines = draft.Lines.Select(l => new JournalLine
            {
                AccountId = accounts[l.AccountCode].Id,
                Debit = l.Debit,
                Credit = l.Credit,
                Memo = l.Memo,
                ExpenseCategoryId = l.ExpenseCategoryId,
                SourceType = draft.SourceType,
                SourceId = draft.SourceId
            }).ToList()
        };

        _db.JournalEntries.Add(entry);

        // The earlier entry is updated with a set-based statement rather than being loaded and
        // tracked, setting its ReversedByEntryId to the new entry's Id.
        if (draft.ReversesEntryId is { } reversed)
        {
            await _db.JournalEntries.Where(e => e.Id == reversed)
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.ReversedByEntryId, entry.Id), ct);
        }

        return entry;
    }
}
