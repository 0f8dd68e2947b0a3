/*
 * Builds the point-of-sale menu for the terminal bound to the current session. It resolves that
 * terminal's price list, reads the VAT rate and loads active categories, items, modifier groups
 * and group assignments. It then nests sellable items under their categories and attaches each
 * item's ordered modifier groups and active options. It finishes by stamping the result with a
 * short content hash so two menus can be compared.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

public sealed class GetPosMenu(IJalnovoDb db, ICurrentSession session)
{
    public async Task<PosMenuDto> Execute(CancellationToken ct)
    {
        var device = session.RequireTerminal();
        var terminal = await db.Terminals.AsNoTracking().FirstAsync(t => t.Id == device.TerminalId, ct);

        var priceLists = await db.PriceLists.AsNoTracking().ToListAsync(ct);
        var defaultList = priceLists.FirstOrDefault(l => l.IsDefault)
            ?? throw new ConflictException("There is no default price list.");
        // Uses the terminal's list only if it exists and is active, and otherwise falls back to
        // the default list. For example, a terminal pointing at a deactivated list gets the
        // default.
        var list = priceLists.FirstOrDefault(l => l.Id == terminal.PriceListId && l.Active) ?? defaultList;

        // Reads the rate from the settings row with the lowest Id and uses 16 when no rate comes
        // back.
        var vatRate = (await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct))?.VatRate ?? 16m;

        var categories = await db.Categories.AsNoTracking()
            .Where(c => c.Active).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct);
        var items = await db.MenuItems.AsNoTracking().Include(i => i.Prices)
            .Where(i => i.Active).OrderBy(i => i.SortOrder).ThenBy(i => i.Name).ToListAsync(ct);
        var groups = await db.ModifierGroups.AsNoTracking().Include(g => g.Options)
            .Where(g => g.Active).ToDictionaryAsync(g => g.Id, ct);
        var assignments = await db.ModifierGroupAssignments.AsNoTracking().ToListAsync(ct);

        var outCategories = new List<PosCategoryDto>();
        foreach (var c in categories)
        {
            var outItems = new List<PosItemDto>();
            foreach (var i in items.Where(i => i.CategoryId == c.Id))
            {
                // No price in the active list (or the default) - the item isn't sellable
                // until someone prices it.
                var price = MenuRules.PriceOn(i, list.Id) ?? MenuRules.PriceOn(i, defaultList.Id);
                if (price is null) continue;
                // Inherited group ids come before direct ones. Because the later ordering is
                // stable, this only decides ties on SortOrder and Name. Ids with no matching
                // active group are dropped.
                var (direct, inherited) = MenuRules.GroupsOf(i, assignments);
                var itemGroups = inherited.Concat(direct).Select(gid => groups.TryGetValue(gid, out var g) ? g : null!)
                    .Where(g => g is not null)
                    .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
                    .Select(g => new PosGroupDto(g.Id, g.Name, g.MinSelect, g.MaxSelect,
                        g.Options.Where(o => o.Active).OrderBy(o => o.SortOrder).ThenBy(o => o.Name)
                            .Select(o => new PosOptionDto(o.Id, o.Name, o.PriceAddOn, o.IsDefault)).ToList()))
                    .ToList()!;
                outItems.Add(new PosItemDto(i.Id, i.Name, i.ShortName, price.Value, i.EffectiveVatRate(vatRate), itemGroups, i.ImageFileId));
            }
            // Categories left with no priced items are left out of the menu entirely.
            if (outItems.Count > 0)
                outCategories.Add(new PosCategoryDto(c.Id, c.Name, outItems, c.ItemsPerPage));
        }

        // The version is a hash of the content, not a sequence number, so the till can
        // compare whole menus.
        var version = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Json.Serialize(new { list = list.Id, outCategories })))
        )[..16];
        // The version is the first 16 hex characters, which is 8 bytes of the digest. The price
        // list id is hashed with the categories, so switching lists changes the version even when
        // the prices are identical.
        return new PosMenuDto(version, list.Id, list.Name, outCategories);
    }
}
