/*
 * One posted leg of a journal entry, tied to its entry and its ledger account, with a debit or
 * credit amount, a memo, a source and an optional expense category.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Ledger;

public class JournalLine : Entity
{
    public Guid JournalEntryId { get; set; }
    public Guid AccountId { get; set; }
    public LedgerAccount Account { get; set; } = null!;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string Memo { get; set; } = "";
    public string SourceType { get; set; } = "";
    public string? SourceId { get; set; }
    public Guid? ExpenseCategoryId { get; set; }
}
