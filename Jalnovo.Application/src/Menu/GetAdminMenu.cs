using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Everything the menu editor needs in one go: the whole catalogue, the price lists, and the
/// modifier groups.
///
/// One request, not several. The editor needs the full picture up front, so the tables are
/// loaded together here. Inactive rows are included, because the editor is the one place they
/// may be seen in.
/// </summary>
public sealed class GetAdminMenu
{
    private readonly IJalnovoDb _db;
    private readonly MenuAccess _access;

    public GetAdminMenu(IJalnovoDb db, MenuAccess access)
    {
        _db = db;
        _access = access;
    }

    public async Task<AdminMenuDto> Execute(CancellationToken ct)
    {
        // Throws or returns before any table is read; the two flags are passed straight to the DTO
        // so the editor can lock fields.
        var (canEdit, canEditPrices) = await _access.RequireView(ct);

        var categories = await _db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .ToListAsync(ct);

        // Prices are included because each item's Prices dictionary below needs them; two rows for
        // one price list on the same item would make ToDictionary throw.
        var items = await _db.MenuItems.AsNoTracking()
            .Include(i => i.Prices)
            .ToListAsync(ct);

        // Sorting descending on IsDefault puts the default list first, then the rest by name.
        var lists = await _db.PriceLists.AsNoTracking()
            .OrderByDescending(l => l.IsDefault).ThenBy(l => l.Name)
            .ToListAsync(ct);

        var groups = await _db.ModifierGroups.AsNoTracking()
            .Include(g => g.Options)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToListAsync(ct);

        // Loaded once and reused for both the per-item split and each group's CategoryIds and
        // ItemIds.
        var assignments = await _db.ModifierGroupAssignments.AsNoTracking().ToListAsync(ct);
        // Ordering by Id makes the chosen settings row stable if more than one exists; with none,
        // the defaults at the end apply.
        var settings = await _db.BusinessSettings.AsNoTracking()
            .OrderBy(s => s.Id).FirstOrDefaultAsync(ct);

        // Items are listed category by category and alphabetical within one, which is how
        // anyone reads a menu. The category lookup is materialised ONCE rather than per item.
        var categoryOrder = categories.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);

        // ItemCount counts only active items, although inactive items are still listed.
        return new AdminMenuDto(
            Categories: categories.Select(c => new AdminCategoryDto(
                c.Id, c.Name, c.SortOrder, c.Active,
                ItemCount: items.Count(i => i.CategoryId == c.Id && i.Active),
                c.RowVersion, ItemsPerPage: c.ItemsPerPage)).ToList(),

            Items: items
                .OrderBy(i => categoryOrder.GetValueOrDefault(i.CategoryId))
                .ThenBy(i => i.SortOrder)
                .ThenBy(i => i.Name)
                .Select(i =>
                {
                    // Runs per item over the full assignment list, so the cost grows with items
                    // times assignments.
                    var (itemGroups, categoryGroups) = MenuRules.GroupsOf(i, assignments);
                    return new AdminItemDto(
                        i.Id, i.Name, i.ShortName, i.CategoryId, i.SortOrder, i.VatRate, i.Active,
                        i.ErpItemCode,
                        Prices: i.Prices.ToDictionary(p => p.PriceListId, p => p.Price),
                        // The assignment table is shared by both scopes, so they are read
                        // back APART: an item's own assignments and its category's own are
                        // different associations, and the editor must be able to tell them
                        // apart.
                        OwnGroupIds: itemGroups,
                        InheritedGroupIds: categoryGroups,
                        RowVersion: i.RowVersion,
                        VatExempt: i.VatExempt,
                        ImageFileId: i.ImageFileId);
                }).ToList(),

            PriceLists: lists.Select(l => new AdminPriceListDto(
                l.Id, l.Name, l.Active, l.IsDefault, l.RowVersion)).ToList(),

            Groups: groups.Select(g => new AdminGroupDto(
                g.Id, g.Name, g.MinSelect, g.MaxSelect, g.SortOrder, g.Active,
                Options: g.Options.OrderBy(o => o.SortOrder).ThenBy(o => o.Name)
                    .Select(o => new AdminOptionDto(o.Id, o.Name, o.PriceAddOn, o.SortOrder, o.Active))
                    .ToList(),
                CategoryIds: assignments
                    .Where(a => a.GroupId == g.Id && a.CategoryId is not null)
                    .Select(a => a.CategoryId!.Value).ToList(),
                ItemIds: assignments
                    .Where(a => a.GroupId == g.Id && a.MenuItemId is not null)
                    .Select(a => a.MenuItemId!.Value).ToList(),
                g.RowVersion)).ToList(),

            CanEdit: canEdit,
            CanEditPrices: canEditPrices,
            BusinessVatRate: settings?.VatRate ?? 16,
            Currency: settings?.Currency ?? "KES");
    }
}
