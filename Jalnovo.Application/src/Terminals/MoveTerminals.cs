using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Terminals;

/// <summary>The terminals to move, and the stock location they sell from afterwards.</summary>
public sealed record MoveTerminalsRequest(IReadOnlyList<Guid> TerminalIds, Guid LocationId);

/// <summary>
/// Moves several terminals to sell from one stock location, for instance before the old location
/// is switched off. <c>devices.manage</c>, approved when the caller is junior. Returns the
/// location the terminals now sell from.
/// </summary>
public sealed class MoveTerminals(IJalnovoDb db, TerminalAdmin admin, IAuditLog audit, IPosEvents events)
{
    public async Task<Guid> Execute(MoveTerminalsRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        // As when one terminal is edited: a terminal can only sell from an active location.
        if (!await db.StockLocations.AnyAsync(l => l.Id == request.LocationId && l.Active, ct))
            throw new DomainException("Choose an active stock location.");

        var ids = request.TerminalIds ?? [];
        var terminals = await db.Terminals.Where(t => ids.Contains(t.Id)).ToListAsync(ct);
        if (terminals.Count == 0) throw new DomainException("Choose the terminals to move.");

        var moved = terminals.Where(t => t.SellsFromLocationId != request.LocationId).ToList();
        foreach (var t in moved)
        {
            audit.Write(new AuditRecord("terminal.changed", "Terminal", t.Id.ToString(),
                new { t.SellsFromLocationId }, new { SellsFromLocationId = request.LocationId }, grant.ApprovedByUserId));
            t.SellsFromLocationId = request.LocationId;
        }
        await db.SaveChangesAsync(ct);

        foreach (var t in moved) await events.Publish("terminal.status", new { id = t.Id }, ct);
        return request.LocationId;
    }
}
