using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tables;

/// <summary>Every area and every table, through the admin gate that edits them: this feeds
/// the Settings editor.</summary>
public sealed class GetTablesAdmin(IJalnovoDb db, TableAdmin admin)
{
    public async Task<TablesAdminDto> Execute(CancellationToken ct)
    {
        // The read path uses the same settings.manage check as edits, so this list is never shown
        // to users without edit rights.
        await admin.Require(ct);

        // Inactive areas and tables are loaded too, so the editor can turn them back on.
        var areas = await db.Areas.AsNoTracking().ToListAsync(ct);
        var tables = await db.Tables.AsNoTracking().ToListAsync(ct);

        // Any table missing from this map has no open tickets and gets an empty list in the DTO.
        var open = await admin.OpenTickets(tables.Select(t => t.Id).ToList(), ct);

        // Per table id, has it ever been used -- so the editor knows whether deleting is offered at all.
        var withHistory = (await db.Tickets.AsNoTracking()
            .Where(k => k.TableId != null).Select(k => k.TableId!.Value).Distinct().ToListAsync(ct)).ToHashSet();

        // Every table's AreaId must match a loaded area. Otherwise First and the names lookup
        // throw while sorting.
        var names = areas.ToDictionary(a => a.Id, a => a.Name);
        return new TablesAdminDto(
            [.. areas.OrderBy(a => a.SortOrder).ThenBy(a => a.Name).Select(a => new AdminAreaDto(a.Id, a.Name, a.SortOrder,
                a.Active, tables.Count(t => t.AreaId == a.Id), a.RowVersion))],
            [.. tables.OrderBy(t => areas.First(a => a.Id == t.AreaId).SortOrder).ThenBy(t => names[t.AreaId])
                .ThenBy(t => t.SortOrder).ThenBy(t => t.Name, NaturalOrder.Instance)
                .Select(t => new AdminTableDto(
                    t.Id, t.Name, t.AreaId, names[t.AreaId], t.SortOrder, t.Active,
                    open.GetValueOrDefault(t.Id) ?? [], withHistory.Contains(t.Id), t.RowVersion))]);
    }
}
