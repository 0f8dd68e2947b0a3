/*
 * Creates or updates a menu item from a request, then writes an audit entry and saves. When the
 * request names option groups, it also updates the item's own group assignments. Execute checks
 * edit permission and validates the name, short name, VAT rate and category before it loads or
 * creates the item. For an existing item it passes the request's row version to
 * MenuAccess.CheckVersion. SetOwnGroups reconciles only the assignment rows tied directly to this
 * item. The audit record is written before MenuAccess.Save and access.Changed run.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

public sealed class SaveItem(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task<SavedRef> Execute(Guid? id, ItemRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var name = MenuAccess.ValidName(request.Name, MenuItem.MinNameLength, MenuItem.MaxNameLength, "item");
        var upper = name.ToUpperInvariant();

        // This is the same case-insensitive uniqueness rule as for groups, and the item's own row
        // is excluded on update.
        if (await db.MenuItems.AnyAsync(i => i.Name.ToUpper() == upper && i.Id != id, ct))
            throw new DomainException($"There is already an item called {name}.", "name_taken");

        // A missing short name takes the shortened full name.
        var shortName = string.IsNullOrWhiteSpace(request.ShortName)
            ? MenuItem.DefaultShortName(name)
            : request.ShortName.Trim();
        // The limit applies both to a short name that was sent and to the default made from the
        // full name.
        if (shortName.Length > MenuItem.MaxShortNameLength)
            throw new DomainException(
                $"The short name can be at most {MenuItem.MaxShortNameLength} characters.",
                "short_name_too_long");
        MenuAccess.CheckVat(request.VatRate);

        // The category must exist for both new and existing items.
        if (!await db.Categories.AnyAsync(c => c.Id == request.CategoryId, ct))
            throw new DomainException("Choose a category.", null);

        object? before = null;
        MenuItem item;
        if (id is { } existing)
        {
            item = await db.MenuItems.FirstOrDefaultAsync(i => i.Id == existing, ct)
                   ?? throw new NotFoundException("Item not found.");
            MenuAccess.CheckVersion(item, request.RowVersion, (DbContext)db);
            before = View(item);
        }
        else
        {
            // A new item goes after the last item in its category, in steps of 10: a highest
            // SortOrder of 30 gives 40. In an empty category the null max becomes 0, so the item
            // gets 10.
            var last = await db.MenuItems.Where(i => i.CategoryId == request.CategoryId)
                .MaxAsync(i => (int?)i.SortOrder, ct) ?? 0;
            item = new MenuItem { SortOrder = last + 10 };
            db.MenuItems.Add(item);
        }
        item.Name = name;
        item.ShortName = shortName;
        item.CategoryId = request.CategoryId;
        item.VatExempt = request.VatExempt;
        // An exempt item stores a rate of 0 whatever rate was sent, though the sent rate was still
        // passed to CheckVat above.
        item.VatRate = request.VatExempt ? 0 : request.VatRate;
        item.Active = request.Active;
        item.ErpItemCode = string.IsNullOrWhiteSpace(request.ErpItemCode)
            ? null : request.ErpItemCode.Trim();
        // An explicit SortOrder overrides the computed one on create and replaces the stored one
        // on update.
        if (request.SortOrder is { } order) item.SortOrder = order;

        // A null GroupIds leaves the assignments untouched, while an empty list removes all of the
        // item's own assignments.
        if (request.GroupIds is { } groupIds)
            await SetOwnGroups(item.Id, groupIds, ct);

        audit.Write(new AuditRecord("menu.item_changed", "MenuItem", item.Id.ToString(),
            before, View(item), grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
        return new SavedRef(item.Id, item.RowVersion);
    }

    private async Task SetOwnGroups(Guid itemId, IReadOnlyList<Guid> groupIds, CancellationToken ct)
    {
        var wanted = groupIds.Distinct().ToList();
        // The Count > 0 guard skips the database query when the list is empty.
        if (wanted.Count > 0 &&
            await db.ModifierGroups.CountAsync(g => wanted.Contains(g.Id), ct) != wanted.Count)
            throw new DomainException("Unknown option group.", "group_invalid");
        // Only rows whose MenuItemId is this item are touched. Category-level assignments stay as
        // they are.
        var current = await db.ModifierGroupAssignments.Where(a => a.MenuItemId == itemId).ToListAsync(ct);
        db.ModifierGroupAssignments.RemoveRange(current.Where(a => !wanted.Contains(a.GroupId)));
        foreach (var group in wanted.Where(g => current.All(a => a.GroupId != g)))
            db.ModifierGroupAssignments.Add(
                new ModifierGroupAssignment { GroupId = group, MenuItemId = itemId });
    }

    private static object View(MenuItem i) =>
        new { i.Name, i.ShortName, i.CategoryId, i.VatRate, i.VatExempt, i.Active, i.ErpItemCode };
}
