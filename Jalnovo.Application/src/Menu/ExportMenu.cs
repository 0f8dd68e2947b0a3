/*
 * Reads price lists, categories, menu items with their prices, modifier groups and item‑level
 * group assignments without tracking, then renders them as one CSV with a row per item. Each row
 * has the fixed item fields, then one price column per price list, then the item's sorted group
 * names joined by "; " and its ERP code. View access is checked before anything is read.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>Build the whole menu as one CSV: export it, change it,
/// re‑import it.</summary>
public sealed class ExportMenu
{
    readonly IJalnovoDb db;
    readonly MenuAccess access;

    public ExportMenu(IJalnovoDb db, MenuAccess access)
    {
        this.db = db;
        this.access = access;
    }

    public async Task<string> Execute(CancellationToken ct)
    {
        await access.RequireView(ct); // viewing is enough — read‑only
        // Descending on a bool puts the default list first; the header and every row's price cells
        // use this same order, so the columns line up.
        var lists = await db.PriceLists.AsNoTracking().OrderByDescending(l => l.IsDefault).ThenBy(l => l.Name).ToListAsync(ct);
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, ct);
        var items = await db.MenuItems.AsNoTracking().Include(i => i.Prices).ToListAsync(ct);
        var groups = await db.ModifierGroups.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        // Assignments with no menu item are dropped, so only per‑item groups appear in the export.
        var links = await db.ModifierGroupAssignments.AsNoTracking().Where(a => a.MenuItemId != null).ToListAsync(ct);

        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "category", "name", "short_name", "vat_rate", "vat_exempt", "active" }.Concat(lists.Select(l => l.Name))
                .Concat(["option_groups", "erpnext_item_code"]).ToList()
        };
        // Items are ordered by category sort order, then item sort order, then name; a missing VAT
        // rate or a missing price on a list becomes an empty cell.
        foreach (var i in items.OrderBy(i => cats[i.CategoryId].SortOrder).ThenBy(i => i.SortOrder).ThenBy(i => i.Name))
            rows.Add(new[] { cats[i.CategoryId].Name, i.Name, i.ShortName,
                i.VatRate is { } vat ? MenuCsv.Money(vat) : "", i.VatExempt ? "yes" : "no", i.Active ? "yes" : "no" }
                .Concat(lists.Select(l => MenuRules.PriceOn(i, l.Id) is { } price ? MenuCsv.Money(price) : ""))
                .Concat([string.Join("; ", links.Where(a => a.MenuItemId == i.Id).Select(a => groups[a.GroupId]).Order()), i.ErpItemCode ?? ""]).ToList());
        return MenuCsv.Write(rows);
    }
}
