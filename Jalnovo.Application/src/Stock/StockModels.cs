/*
 * Manages the named places where stock is counted: listing them in sort order, with a flag for
 * whether any stock movement refers to each, and creating or updating one under the "stock.adjust"
 * permission. Save checks the name, checks the row version on edits, blocks deactivating a
 * location that an unrevoked terminal sells from, writes an audit record, saves, publishes a
 * "locations" event, then rebuilds its result through List. Request records for creating stock
 * items from menu suggestions sit alongside.
 */
using Jalnovo.Application.Common;

namespace Jalnovo.Application.Stock;

using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Stock;

/// <summary>Stock locations, for shops that keep more than one counting place.</summary>
public sealed class StockLocations
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;

    /// <summary>Initialises a new list of stock locations.</summary>
    public StockLocations(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IAuditLog audit,
        IPosEvents events)
    {
        _db = db;
        _session = session;
        _permissions = permissions;

        _audit = audit;
        _events = events;
    }

    public async Task<IReadOnlyList<LocationRowDto>> List(CancellationToken ct)
    {
        _session.RequireUser();

        // Gathers every location id that appears in any stock movement. Each location row then
        // searches this list in memory to set its in-use flag.
        List<Guid> used = await _db.StockMovements.AsNoTracking()
            .Select(m => m.LocationId)
            .Distinct()
            .ToListAsync(ct);

        List<StockLocation> rows = await _db.StockLocations.AsNoTracking()
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Name)
            .ToListAsync(ct);

        return rows.Select(l => new LocationRowDto(l.Id, l.Name, l.Active, l.SortOrder,
            used.Contains(l.Id), l.RowVersion)).ToList();
    }

    public async Task<LocationRowDto> Save(Guid? id, SaveLocationRequest r, CancellationToken ct)
    {
        Guid existing;
        StockLocation location;
        SessionUser user = _session.RequireUser();
        await _permissions.Require(user, "stock.adjust", null, ct);
        string name = MenuAccess.ValidName(r.Name, 2, 60, "location");
        // When editing, the location's own row is excluded, so it can keep its name. When
        // creating, id is null and every row's Guid differs from null, so any location with the
        // same name conflicts.
        if (await _db.StockLocations.AnyAsync(l => l.Name == name && l.Id != id, ct))
        {
            throw new FieldErrorsException(
                new Dictionary<string, string> { ["name"] = "There is already a location with that name." },
                "Some values need fixing.");
        }

        object? old = null;
        if (id.HasValue)
        {
            existing = id.GetValueOrDefault();

            location = await _db.StockLocations.FirstOrDefaultAsync(l => l.Id == existing, ct)
                       ?? throw new NotFoundException("Location not found.");
            // The concurrency check runs only when the request carries a RowVersion. Without one,
            // the edit goes ahead unchecked.
            if (r.RowVersion is { } v)
            {
                MenuAccess.CheckVersion(location, v, (DbContext)_db);
            }

            old = new { location.Name, location.Active };
            // Terminals are queried only when this save turns an active location inactive.
            // Reactivating a location, or leaving its state unchanged, skips the lookup.
            bool usedByTerminal = !r.Active && location.Active;
            if (usedByTerminal)
            {
                usedByTerminal = await _db.Terminals.AnyAsync(
                    t => t.SellsFromLocationId == location.Id && t.RevokedAt == null, ct);
            }

            if (usedByTerminal)
            {
                throw new DomainException(
                    "A terminal sells from this location. Choose another for it first (Terminals and printers).", "location_in_use");
            }
        }
        else
        {
            StockLocation stockLocation = new StockLocation();
            int? maxSort = await _db.StockLocations.MaxAsync(l => (int?)l.SortOrder, ct);
            // A new location goes after the current highest sort order: with a maximum of 30 it
            // gets 40. With no locations the maximum is null, which gives 0 + 10 = 10.
            stockLocation.SortOrder = maxSort.GetValueOrDefault() + 10;
            location = stockLocation;
            _db.StockLocations.Add(location);
        }

        location.Name = name;
        location.Active = r.Active;
        // The audit records name and active state before and after the change. For a new location
        // the before value is null.
        _audit.Write(new AuditRecord("stock.location_changed", "StockLocation", location.Id.ToString(), old,
            new { location.Name, location.Active }, null, null, null, null));
        await _db.SaveChangesAsync(ct);
        await StockEvents.Publish(_events, "locations", ct);
        // The result is read back through List after saving, so the in-use flag reflects stored
        // data. This also repeats the signed-in user check.
        return (await List(ct)).Single(l => l.Id == location.Id);
    }
}

/// <summary>One menu item, and the stock item it draws from.</summary>
/// <param name="Hint">Where a suggested name and pack came from.</param>
public sealed record StockSuggestion(Guid MenuItemId, string MenuItem, string Category, string StockItemName,
    string StockCategory, string BaseUnit, string? PackName, decimal? PackFactor, Guid? ExistingStockItemId,
    bool Suggested, string Hint);

/// <summary>The tracked stock items to create, chosen from the menu.</summary>
public sealed record CreateFromMenuRequest(IReadOnlyList<StockSuggestion> Items);
