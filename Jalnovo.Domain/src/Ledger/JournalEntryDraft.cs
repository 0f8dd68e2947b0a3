/*
 * Describes a journal entry before it is posted. JournalLineDraft is one leg, and Dr or Cr builds
 * it with the other side set to zero. JournalEntryDraft gathers the legs with their source and
 * scoping. EnsureBalanced checks the whole draft and throws UnbalancedEntryException at the first
 * rule it breaks.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Ledger;

/// <summary>One leg of a journal entry, before it is posted.</summary>
public sealed record JournalLineDraft(
    string AccountCode,
    decimal Debit,
    decimal Credit,
    string Memo = "",
    Guid? ExpenseCategoryId = null)
{
    public static JournalLineDraft Dr(string accountCode, decimal amount, string memo = "", Guid? category = null) =>
        new(accountCode, amount, 0m, memo, category);

    public static JournalLineDraft Cr(string accountCode, decimal amount, string memo = "", Guid? category = null) =>
        new(accountCode, 0m, amount, memo, category);
}

/// <summary>
/// A complete journal entry awaiting balancing and posting.
/// </summary>
public sealed record JournalEntryDraft(
    DateTimeOffset Date,
    string Memo,
    string SourceType,
    string SourceId,
    IReadOnlyList<JournalLineDraft> Lines,
    Guid? WorkPeriodId = null,
    Guid? ShiftId = null,
    DateOnly? BusinessDate = null,
    Guid? ReversesEntryId = null)
{
    public decimal TotalDebit => Lines.Sum(l => l.Debit);
    public decimal TotalCredit => Lines.Sum(l => l.Credit);

    public void EnsureBalanced()
    {
        if (Lines.Count < 2)
            throw new UnbalancedEntryException("A journal entry needs at least two lines.");
        foreach (var l in Lines)
        {
            if (l.Debit < 0 || l.Credit < 0)
                throw new UnbalancedEntryException("Debits and credits cannot be negative.");
            // Fails when both sides are zero or both are non-zero; for example Debit 50 with
            // Credit 0 passes, but Debit 0 with Credit 0 fails.
            if ((l.Debit == 0m) == (l.Credit == 0m))
                throw new UnbalancedEntryException("Each line must have either a debit or a credit, not both or neither.");
            // Rounding to two places changes 10.005 but leaves 10.05 alone, so any sub-cent amount
            // is rejected.
            if (decimal.Round(l.Debit, 2) != l.Debit || decimal.Round(l.Credit, 2) != l.Credit)
                throw new UnbalancedEntryException("Ledger amounts are in whole cents.");
        }
        // Runs only after every line has passed the per-line rules; for example Dr 100 against Cr
        // 60 and Cr 40 balances.
        if (TotalDebit != TotalCredit)
            throw new UnbalancedEntryException(
                $"Debits ({TotalDebit:0.00}) must equal credits ({TotalCredit:0.00}).");
    }
}

public class UnbalancedEntryException(string message) : DomainException(message);
