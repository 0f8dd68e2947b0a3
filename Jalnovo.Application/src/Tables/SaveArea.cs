using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tables;

/// <summary>Add or rename an area. An area is only ever a label on a group of tables; we still refuse a
/// name another area already holds, and an area cannot be deactivated while its tables have open tickets.</summary>
public sealed class SaveArea(IJalnovoDb db, TableAdmin admin, IAuditLog audit, TicketEvents events)
{
    public async Task<AdminAreaDto> Execute(Guid? id, AreaRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var name = TableAdmin.CleanName(request.Name, Area.MaxNameLength, "area");

        // A null id creates a new area. Stale-version and duplicate checks then compare against
        // the fresh entity's own Id.
        var area = id is null
            ? new Area { Name = name }
            : await db.Areas.FirstOrDefaultAsync(a => a.Id == id, ct) ?? throw new NotFoundException("Area not found.");
        if (id is not null && area.RowVersion != request.RowVersion)
            throw new ConflictException("This area was changed by someone else. Reload and try again.", "stale");

        // Two areas called "Garden" is only ever a typo; reject it against everyone else.
        var taken = await db.Areas.AsNoTracking()
            .Where(a => a.Id != area.Id).Select(a => a.Name).ToListAsync(ct);
        // The duplicate check ignores case, so "garden" clashes with "Garden". It compares against
        // names already saved, after trimming and collapsing spaces.
        if (taken.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException($"There is already an area called {name}.");

        // Open tickets are checked only when the area goes from active to inactive. Reactivating
        // or keeping an inactive area skips the check.
        if (area.Active && !request.Active)
        {
            var inside = await db.Tables.Where(t => t.AreaId == area.Id).ToListAsync(ct);
            await admin.EnsureNoOpenTickets(inside, ct);
        }

        // The before-snapshot is taken before the new values are assigned. A new area has no
        // before-state.
        var before = id is null ? null : new { area.Name, area.SortOrder, area.Active };
        area.Name = name;
        area.SortOrder = request.SortOrder;
        area.Active = request.Active;
        if (id is null) db.Areas.Add(area);

        audit.Write(new AuditRecord(
            "tables.area_changed",
            nameof(Area), area.Id.ToString(),
            before,
            new { area.Name, area.SortOrder, area.Active },
            ApprovedByUserId: grant.ApprovedByUserId));

        // Audit record, field changes and a new area are all saved by this one SaveChangesAsync.
        await db.SaveChangesAsync(ct);
        // Listeners are told only after the save succeeds, so they never see unsaved changes.
        await events.TablesChanged(ct);

        var sort = area.SortOrder;
        var active = area.Active;
        var tables = await db.Tables.CountAsync(t => t.AreaId == area.Id, ct);
        // RowVersion is read after the save, so the client gets the value for its next edit.
        return new AdminAreaDto(area.Id, area.Name, sort, active, tables, area.RowVersion);
    }
}
