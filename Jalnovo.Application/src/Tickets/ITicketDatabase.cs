namespace Jalnovo.Application.Tickets;

/// <summary>Database behaviour the ticket writes need beyond the context: numbering and row locks.</summary>
public interface ITicketDatabase
{
    /// <summary>
    /// Tickets and receipts are numbered by separate calls.
    /// </summary>
    Task<long> NextNumber(CancellationToken ct);
    Task<long> NextReceiptNumber(CancellationToken ct);
    /// <summary>
    /// Meant to be called inside the write's transaction, before the rows are read.
    /// </summary>
    Task LockRows(IReadOnlyCollection<Guid> ticketIds, CancellationToken ct);
}
