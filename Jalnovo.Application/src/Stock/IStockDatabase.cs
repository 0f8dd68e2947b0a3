namespace Jalnovo.Application.Stock;

/// <summary>Database behaviour the stock writes need beyond the context: a row lock, because a
/// ledger entry and its cached quantity must be written in the same transaction as the check.</summary>
public interface IStockDatabase
{
    /// <summary>
    /// The lock must be taken inside the same transaction as the check; outside it, two writes can
    /// both pass.
    /// </summary>
    Task LockItems(IReadOnlyCollection<Guid> itemIds, CancellationToken ct);
}
