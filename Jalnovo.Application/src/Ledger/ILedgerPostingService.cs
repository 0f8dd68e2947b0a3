using Jalnovo.Domain.Ledger;

namespace Jalnovo.Application.Ledger;

/// <summary>Posts a balanced journal entry on the caller's unit of work.</summary>
public interface ILedgerPostingService
{
    Task<JournalEntry> Post(JournalEntryDraft draft, CancellationToken ct = default);
}
