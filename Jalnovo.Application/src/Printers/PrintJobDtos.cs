/*
 * Records for print jobs: a summary row with attempts and status, a redirect request holding a
 * printer id, and a discard request holding a reason.
 */
namespace Jalnovo.Application.Printers;

using Jalnovo.Domain.Printing;

public sealed record PrintJobRow(Guid Id, DateTimeOffset CreatedAt, PrintJobKind Kind,
    Guid? TicketId, string? Error, int Attempts, PrintJobStatus Status, string? PrinterName);

public sealed record RedirectRequest(Guid PrinterId);

public sealed record DiscardRequest(string Reason);
