using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tables;

// The dining areas and their tables — the floor plan behind open bills and
// service charge. Administrators only, and every change lands in the
// deployment's tamper-evident record: a table sprouting a bill out of
// nowhere, or vanishing mid-service, is exactly what that record is for.
//
// A table that anyone has paid at — or that is still holding a bill — can't
// be deleted outright: its history and a live ticket still point at it.
// Switching it off retires it from the floor while that history stays whole.

/// <summary>Add a table to an area, or change one.</summary>
public sealed class SaveTable(
    IJalnovoDb db,
    TableAdmin admin,
    IAuditLog audit,
    TicketEvents events)
{
    public async Task Execute(Guid? id, TableRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var name = TableAdmin.CleanName(request.Name, DiningTable.MaxNameLength, "table");

        if (!await db.Areas.AnyAsync(a => a.Id == request.AreaId, ct))
        {
            throw new DomainException("Choose an area.");
        }

        DiningTable table = id is null
            ? new DiningTable { Name = name }
            : await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct)
                ?? throw new NotFoundException("Table not found.");

        // The version the client loaded must match the stored one, so a second editor cannot
        // silently overwrite the first.
        if (id is not null && table.RowVersion != request.RowVersion)
        {
            throw new ConflictException("This table was changed by someone else. Reload and try again.", "stale");
        }

        // Names are compared case-insensitively in memory, so "Bar 1" and "bar 1" count as the
        // same table whatever collation the database uses.
        if ((await db.Tables.AsNoTracking()
                .Where(t => t.Id != table.Id)
                .Select(t => t.Name)
                .ToListAsync(ct))
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DomainException($"There is already a table called {name}.");
        }

        // Only an existing active table being switched off is checked; a table left on, or already
        // off, can keep an open bill.
        if (table.Active && !request.Active && id is not null)
        {
            await admin.EnsureNoOpenTickets([table], ct);
        }

        // Captured before any assignment so the audit record holds the old values; a new table has
        // none.
        var before = id is null
            ? null
            : new { table.Name, table.AreaId, table.SortOrder, table.Active };

        table.Name = name;
        table.AreaId = request.AreaId;
        table.SortOrder = request.SortOrder;
        table.Active = request.Active;

        if (id is null)
        {
            db.Tables.Add(table);
        }

        audit.Write(new AuditRecord(
            "tables.table_changed", "Table", table.Id.ToString(),
            before,
            new { table.Name, table.AreaId, table.SortOrder, table.Active },
            grant.ApprovedByUserId));

        await db.SaveChangesAsync(ct);
        await events.TablesChanged(ct);
    }
}

/// <summary>
/// Add several tables at once — a run of numbers in one area, like the
/// fifteen tables of the beer garden. Tables that already exist are skipped,
/// one audit record describes the whole batch, and the floor plan hears about
/// it once.
/// </summary>
public sealed class QuickAddTables(
    IJalnovoDb db,
    TableAdmin admin,
    IAuditLog audit,
    TicketEvents events)
{
    public async Task<QuickAddResult> Execute(QuickAddRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);

        if (request.From < 0 || request.To < request.From)
        {
            throw new DomainException("Choose numbers from low to high, e.g. from 1 to 16.");
        }

        // The count is inclusive: from 1 to 200 is 200 tables and passes, from 0 to 200 is 201 and
        // fails.
        if (request.To - request.From + 1 > TableAdmin.MaxQuickAdd)
        {
            throw new DomainException("Add at most 200 tables at a time.");
        }

        if (!await db.Areas.AnyAsync(a => a.Id == request.AreaId, ct))
        {
            throw new DomainException("Choose an area.");
        }

        // The prefix is cut to 36 characters before the space and the number are added.
        var prefix = string.IsNullOrWhiteSpace(request.Prefix)
            ? ""
            : TableAdmin.CleanName(request.Prefix, 36, "table") + " ";

        var existing = (await db.Tables.AsNoTracking()
            .Select(t => t.Name)
            .ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // New tables go after the area's highest sort order, starting at 1 for an empty area; e.g.
        // with a highest of 7 and numbers 1 to 3, they get 8, 9 and 10.
        var nextSort = (await db.Tables
            .Where(t => t.AreaId == request.AreaId)
            .MaxAsync(t => (int?)t.SortOrder, ct) ?? 0) + 1;

        var added = new List<string>();
        var skipped = new List<string>();

        for (var n = request.From; n <= request.To; n++)
        {
            var name = prefix + n.ToString();

            // Adding each new name to the set also catches a repeat within the same batch, not
            // just names already stored.
            if (!existing.Add(name))
            {
                skipped.Add(name);
                continue;
            }

            db.Tables.Add(new DiningTable
            {
                Name = name,
                AreaId = request.AreaId,
                SortOrder = nextSort++,
            });

            added.Add(name);
        }

        // When every name was skipped, nothing is audited, saved or announced; the skipped list
        // still comes back to the caller.
        if (added.Count > 0)
        {
            audit.Write(new AuditRecord(
                "tables.added", "Area", request.AreaId.ToString(),
                null,
                new { added, skipped },
                grant.ApprovedByUserId));

            await db.SaveChangesAsync(ct);
            await events.TablesChanged(ct);
        }

        return new QuickAddResult(added, skipped);
    }
}

/// <summary>Remove a table from the floor plan.</summary>
public sealed class DeleteTableOrArea(
    IJalnovoDb db,
    TableAdmin admin,
    IAuditLog audit,
    TicketEvents events)
{
    public async Task Table(Guid id, CancellationToken ct)
    {
        var grant = await admin.Require(ct);

        var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new NotFoundException("Table not found.");

        // Open bills are checked first, so a table still holding one gets that message rather than
        // the history one.
        await admin.EnsureNoOpenTickets([table], ct);

        // Any ticket at all, settled or not, blocks deletion; the table can only be switched off.
        if (await db.Tickets.AnyAsync(k => k.TableId == id, ct))
        {
            throw new DomainException(
                $"{table.Name} has tickets in its history, so it can only be switched off.");
        }

        db.Tables.Remove(table);

        audit.Write(new AuditRecord(
            "tables.table_changed", "Table", id.ToString(),
            new { table.Name, table.AreaId },
            null,
            grant.ApprovedByUserId));

        await db.SaveChangesAsync(ct);
        await events.TablesChanged(ct);
    }

    public async Task Area(Guid id, CancellationToken ct)
    {
        var grant = await admin.Require(ct);

        var area = await db.Areas.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new NotFoundException("Area not found.");

        // Any table blocks the delete, switched off or not, so no table is left pointing at a
        // missing area.
        if (await db.Tables.AnyAsync(t => t.AreaId == id, ct))
        {
            throw new DomainException(
                $"{area.Name} still has tables. Move or delete them first, or switch the area off.");
        }

        db.Areas.Remove(area);

        audit.Write(new AuditRecord(
            "tables.area_changed", "Area", id.ToString(),
            new { area.Name },
            null,
            grant.ApprovedByUserId));

        await db.SaveChangesAsync(ct);
        await events.TablesChanged(ct);
    }
}
