/*
 * Builds the read-only views behind the stock admin screens and reads everything with
 * AsNoTracking. Overview loads locations, items, levels and the ids of moved items in separate
 * queries, then combines them in memory into one row per item, optionally narrowed to one
 * location. History fetches an item's newest movements, optionally bounded by business dates that
 * Start converts through the configured time zone, and turns ids into location names, user names
 * and References' descriptions. Overview and History require a signed-in user who passes
 * StockAccess, while Locations only requires a signed-in user.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Stock;

/// <summary>What the Stock admin page needs in one trip: the catalog with its per-location
/// state, the locations, and the active menu items with no recipe (stock they would never move).</summary>
public sealed class StockCatalog
{
    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly StockAccess access;
    private readonly IPermissionService permissions;

    public StockCatalog(IJalnovoDb db, ICurrentSession session, StockAccess access,
        IPermissionService permissions)
    {
        this.db = db;
        this.session = session;
        this.access = access;
        this.permissions = permissions;
    }

    public async Task<StockOverviewDto> Overview(Guid? locationId, CancellationToken ct)
    {
        var user = session.RequireUser();
        // The access check runs before any stock data is read.
        await access.RequireAny(user, ct);

        var locations = await db.StockLocations.AsNoTracking()
            .OrderBy(l => l.SortOrder).ThenBy(l => l.Name).ToListAsync(ct);
        var items = await db.StockItems.AsNoTracking()
            .OrderBy(i => i.Category).ThenBy(i => i.Name).ToListAsync(ct);
        // Every level is loaded, not just the chosen location's, because each row's Levels list
        // shows all locations even when a filter is applied.
        var levels = await db.StockLevels.AsNoTracking().ToListAsync(ct);
        // The distinct item ids across all movements become a set so that HasMovements is a cheap
        // lookup per row.
        var moved = (await db.StockMovements.AsNoTracking().Select(m => m.StockItemId).Distinct().ToListAsync(ct))
            .ToHashSet();

        var rows = items.Select(i =>
        {
            // Example with no location filter: levels A 5 and B -2 give an onHand of 3, and
            // Negative is true because B is below zero.
            var inScope = levels.Where(l => l.StockItemId == i.Id && (locationId == null || l.LocationId == locationId)).ToList();
            var onHand = inScope.Sum(l => l.OnHand);
            // The reorder level is null when no in-scope level sets one; otherwise missing ones
            // count as 0, so A 4 and B unset gives 4, and onHand 3 then sets BelowReorder.
            var reorder = inScope.Any(l => l.ReorderLevel != null) ? inScope.Sum(l => l.ReorderLevel ?? 0) : (decimal?)null;
            // The value is onHand times AverageCost rounded to 2 places, so 3 at 1.255 gives 3.77.
            return new StockItemRow(i.Id, i.Name, i.Category.ToString(), i.BaseUnitName, Packs(i), i.Active,
                onHand, i.Describe(onHand), reorder, i.AverageCost, MoneyMath.Round(onHand * i.AverageCost, 2),
                BelowReorder: reorder != null && onHand < reorder, Negative: inScope.Any(l => l.OnHand < 0), HasMovements: moved.Contains(i.Id),
                Levels: levels.Where(l => l.StockItemId == i.Id).Select(l => new StockLevelDto(l.LocationId, l.OnHand, i.Describe(l.OnHand), l.ReorderLevel)).ToList(),
                i.RowVersion);
        }).ToList();

        var locationDtos = locations.Select(l => new StockLocationDto(l.Id, l.Name, l.Active)).ToList();
        // The total value sums only active rows within the chosen scope, and the final flag
        // reports whether the user is allowed "menu.edit".
        return new StockOverviewDto(locationDtos, rows, await NoRecipe(ct), rows.Where(r => r.Active).Sum(r => r.Value),
            await permissions.Check(user, "menu.edit", ct) == Domain.People.PermissionValue.Allowed);
    }

    /// <summary>Active plate items with no recipe, as the Overview's warning lists them.</summary>
    public async Task<IReadOnlyList<NoRecipeItem>> NoRecipe(CancellationToken ct)
    {
        // This stays a query rather than a list, so Contains below is translated into a subquery
        // of the same database call.
        var withRecipe = db.RecipeLines.Select(r => r.MenuItemId);
        return await db.MenuItems.AsNoTracking()
            .Where(m => m.Active && !withRecipe.Contains(m.Id))
            .OrderBy(m => m.Name)
            .Select(m => new NoRecipeItem(m.Id, m.Name))
            .ToListAsync(ct);
    }

    /// <summary>An item's movements, newest first — the trail that explains every
    /// number on Stock.</summary>
    public async Task<IReadOnlyList<StockMovementDto>> History(Guid itemId, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        // An unknown id throws NotFoundException before any movements are read.
        var item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == itemId, ct)
            ?? throw new NotFoundException("Stock item not found.");

        var zone = BusinessTimeZoneFor(await SettingsRegistry.Load(db, ct));
        var q = db.StockMovements.AsNoTracking().Where(m => m.StockItemId == itemId);
        // The from date is inclusive from the start of that business day.
        if (from is { } f) q = q.Where(m => m.At >= Start(f, zone));
        // The to date is made inclusive by cutting off before the start of the following day, so
        // to 2 March keeps movements before 3 March begins.
        if (to is { } t) q = q.Where(m => m.At < Start(t.AddDays(1), zone));

        // Only the 500 most recent matching movements are returned.
        var movements = await q.OrderByDescending(m => m.At).Take(500).ToListAsync(ct);
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var userIds = movements.Where(m => m.UserId != null).Select(m => m.UserId!.Value).Distinct().ToList();
        // A user id with no matching user leaves the name null in the result.
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var refs = await References(movements, ct);

        return movements.Select(m => new StockMovementDto(
            m.At, m.Kind.ToString(), m.Quantity, item.Describe(m.Quantity),
            locations.GetValueOrDefault(m.LocationId, "?"),
            m.UserId is { } u ? users.GetValueOrDefault(u) : null,
            refs.GetValueOrDefault(m.Id, m.ReferenceType), m.UnitCost)).ToList();
    }

    /// <summary>What each movement points at, in words. A sale's reference is an order line, and that
    /// line carries the ticket number and menu-item name we show; a delivery's carries the supplier
    /// and invoice.</summary>
    private async Task<Dictionary<Guid, string>> References(List<Domain.Stock.StockMovement> movements, CancellationToken ct)
    {
        var result = new Dictionary<Guid, string>();

        // Only order-line references that carry an id are looked up.
        var lineIds = movements.Where(m => m.ReferenceType == "OrderLine" && m.ReferenceId != null)
            .Select(m => m.ReferenceId!.Value).ToList();
        var lines = await db.OrderLines.AsNoTracking().Where(l => lineIds.Contains(l.Id))
            .Join(db.Tickets, l => l.TicketId, k => k.Id, (l, k) => new { l.Id, k.Number, l.Name })
            .ToDictionaryAsync(x => x.Id, ct);

        var deliveryIds = movements.Where(m => m.ReferenceType == "Delivery").Select(m => m.ReferenceId).ToList();
        var deliveries = await db.Deliveries.AsNoTracking().Where(d => deliveryIds.Contains(d.Id))
            .Join(db.Suppliers, d => d.SupplierId, s => s.Id, (d, s) => new { d.Id, s.Name, d.InvoiceNumber })
            .ToDictionaryAsync(x => x.Id, ct);

        foreach (var m in movements)
        {
            // A missing reference id becomes Guid.Empty, so the lookups below simply miss.
            var id = m.ReferenceId ?? Guid.Empty;
            // An order line or delivery whose record is not found falls to the last arm and shows
            // the raw reference type.
            result[m.Id] = m.ReferenceType switch
            {
                "OrderLine" when lines.TryGetValue(id, out var l) => $"#{l.Number} · {l.Name}",
                "Delivery" when deliveries.TryGetValue(id, out var d) => $"Delivery · {d.Name} {d.InvoiceNumber}",
                "Waste" => "Waste",
                "Transfer" => "Transfer",
                "Count" => "Count",
                _ => m.ReferenceType,
            };
        }
        return result;
    }

    public async Task<IReadOnlyList<StockLocationDto>> Locations(CancellationToken ct)
    {
        session.RequireUser();
        return await db.StockLocations.AsNoTracking().OrderBy(l => l.SortOrder).ThenBy(l => l.Name)
            .Select(l => new StockLocationDto(l.Id, l.Name, l.Active)).ToListAsync(ct);
    }

    /// <summary>
    /// Packs are listed from smallest factor to largest.
    /// </summary>
    public static IReadOnlyList<StockPackDto> Packs(Domain.Stock.StockItem item) =>
        item.Packs.OrderBy(p => p.Factor).Select(p => new StockPackDto(p.Name, p.Factor)).ToList();

    /// <summary>The business time zone named in the settings.</summary>
    private static TimeZoneInfo BusinessTimeZoneFor(SettingValues v) => BusinessTimeZone.Find(v.String("business.timeZone"));

    /// <summary>The instant a business date begins.</summary>
    public static DateTimeOffset Start(DateOnly day, TimeZoneInfo zone)
    {
        // This is midnight of the day with an unspecified kind, which GetUtcOffset reads as a time
        // in the given zone.
        var local = day.ToDateTime(TimeOnly.MinValue);
        // The zone's offset at that midnight is applied and the result is moved to UTC, so in a
        // +02:00 zone 2 March starts at 22:00 UTC on 1 March.
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }
}
