using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

//A raw material with its packs, and the reorder level at each of its places. The base unit is
//locked once the item has any movement, because the numbers already written would stop meaning
//anything. Requires menu.edit, and is audited.
public sealed class StockItemCommands(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    StockBook book,
    IAuditLog audit,
    Jalnovo.Application.Events.IPosEvents events)
{
    public async Task<Guid> Save(Guid? id, SaveStockItemRequest r, CancellationToken ct)
    {
        var grant = await permissions.Require(session.RequireUser(), "menu.edit", approval.ApprovalToken, ct);
        var name = (r.Name ?? "").Trim();
        if (name.Length is < 2 or > 80)
            throw new DomainException($"Give it a name of 2 to {80} characters.", "name_invalid");
        // For a new item id is null, so every row counts; the name match ignores case either way.
        if (await db.StockItems.AnyAsync(i => i.Id != id && i.Name.ToLower() == name.ToLower(), ct))
            throw new DomainException($"There is already a stock item called {name}.", "name_taken");

        var packs = CheckPacks(r.Packs, r.BaseUnit);

        object? before = null;
        StockItem item;
        if (id is { } existing)
        {
            item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == existing, ct)
                   ?? throw new NotFoundException("Stock item not found.");
            // With no row version sent, the concurrency check is skipped and the last save wins.
            if (r.RowVersion is { } version && version != item.RowVersion)
                throw new ConflictException("Someone else changed this item. Reload and try again.");
            // The base unit can still change while the item has no movements at all.
            if (item.BaseUnit != r.BaseUnit && await db.StockMovements.AnyAsync(m => m.StockItemId == existing, ct))
                throw new DomainException($"{item.Name} already has stock movements in {item.BaseUnitName}s, so its base unit can't change. Add a new item instead.", "base_unit_locked");
            // Taken before the fields are overwritten so the audit entry shows the old values.
            before = new { item.Name, Category = item.Category.ToString(), Unit = item.BaseUnit.ToString(), item.Packs, item.Active };
        }
        else
        {
            item = new StockItem();
            db.StockItems.Add(item);
        }

        item.Name = name;
        item.Category = r.Category;
        item.BaseUnit = r.BaseUnit;
        item.Packs = packs;
        item.Active = r.Active;

        await book.EnsureLevels(ct);
        // ExecuteUpdateAsync below goes straight to the database and skips the change tracker, so
        // the item and any new level rows must be saved first or the updates find nothing to
        // change.
        await db.SaveChangesAsync(ct);

        //Reorder levels are set per place, so update each one directly rather than loading every
        //level of every item to change one of them.
        foreach (var (locationId, level) in r.ReorderLevels ?? new Dictionary<Guid, decimal?>())
        {
            // A null level passes this check and is written as null, which clears the reorder
            // level at that place.
            if (level is < 0)
                throw new DomainException("A reorder level can't be below 0.");
            await db.StockLevels
                .Where(l => l.StockItemId == item.Id && l.LocationId == locationId)
                .ExecuteUpdateAsync(u => u.SetProperty(l => l.ReorderLevel, level), ct);
        }

        audit.Write(new AuditRecord(
            "stock.item_changed", "StockItem", item.Id.ToString(), before,
            new
            {
                item.Name, Category = item.Category.ToString(), Unit = item.BaseUnit.ToString(), item.Packs, item.Active,
                r.ReorderLevels,
            },
            ApprovedByUserId: grant.ApprovedByUserId));

        // Writes the audit record; the item and levels were already saved above.
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "items", ct);
        return item.Id;
    }

    //Packs, lowest out first, each worth more than the one before it.
    private static List<StockPack> CheckPacks(List<StockPackDto> packs, StockUnit baseUnit)
    {
        var cleaned = new List<StockPack>();
        foreach (var p in packs ?? [])
        {
            // Lower-cased here, so the duplicate check below ignores case.
            var pname = (p.Name ?? "").Trim().ToLowerInvariant();
            if (pname.Length is 0 or > 30)
                throw new DomainException("Each pack needs a name, e.g. crate.", "pack_invalid");
            if (p.Factor <= 1)
                throw new DomainException($"A {pname} must hold more than one {StockItem.UnitName(baseUnit)}.", "pack_invalid");
            // Weights and volumes (g, ml) may have a pack named after the unit itself.
            if (pname == StockItem.UnitName(baseUnit) && baseUnit is not (StockUnit.G or StockUnit.Ml))
                throw new DomainException($"\"{pname}\" is the base unit already.", "pack_invalid");
            if (cleaned.Any(x => x.Name == pname))
                throw new DomainException($"There are two packs called {pname}.", "pack_invalid");
            cleaned.Add(new StockPack(pname, p.Factor));
        }
        // OrderBy is stable, so packs with equal factors stay in the order given.
        return cleaned.OrderBy(x => x.Factor).ToList();
    }
}
