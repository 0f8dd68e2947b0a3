using Microsoft.EntityFrameworkCore.Storage;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>A ticket someone is about to add to or pay.</summary>
public sealed record EditableTicket(Ticket Ticket, SessionUser User, Guid TerminalId,
    IDbContextTransaction Transaction) : IAsyncDisposable
{
    /// <summary>Ends the transaction; it rolls back unless the caller committed it.</summary>
    public ValueTask DisposeAsync() => Transaction.DisposeAsync();
}
