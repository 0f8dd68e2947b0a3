/*
 * Holds a posted journal entry: its date, memo, source reference, optional work-period, shift and
 * business-date scoping, reversal links and its debit and credit lines.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Ledger;

public class JournalEntry : Entity
{
    public DateTimeOffset Date { get; set; }
    public string Memo { get; set; } = "";
    public string SourceType { get; set; } = "";
    public string? SourceId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    // Work-period/shift scoping.
    public Guid? WorkPeriodId { get; set; }
    public Guid? ShiftId { get; set; }
    public DateOnly? BusinessDate { get; set; }
    // The entry this one cancels, and the entry that cancelled this one.
    public Guid? ReversesEntryId { get; set; }
    public Guid? ReversedByEntryId { get; set; }
    public bool IsLate { get; set; }
    /// <summary>
    /// Nothing here checks that the lines balance; those rules live in
    /// JournalEntryDraft.EnsureBalanced.
    /// </summary>
    public List<JournalLine> Lines { get; set; } = [];
}
