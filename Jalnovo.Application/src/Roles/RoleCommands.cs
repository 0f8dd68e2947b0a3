/*
 * Runs the permissions screen. It reads the role-by-key grid, saves batches of cell changes, lists
 * recent permission and role changes from the audit log, and adds, renames and deletes roles. Each
 * entry point first requires permissions.manage for the signed-in user, and the grant's
 * ApprovedByUserId goes on every audit record written here. Writes follow one order: check
 * everything, stage the entity changes and audit records, call SaveChangesAsync once, then return
 * a fresh PermissionGrid read so the screen gets the stored state and its new version. A stale
 * screen is refused with a "stale" conflict, by grid version for cells and by row version for a
 * rename.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Roles;

/// <summary>The permissions screen: every role against every key. permissions.manage first.</summary>
public sealed class GetPermissions(PermissionGrid grid, ICurrentSession session, IPermissionService permissions)
{
    public async Task<PermissionsGridDto> Execute(CancellationToken ct)
    {
        await permissions.Require(session.RequireUser(), "permissions.manage", null, ct);
        return await grid.Read(ct);
    }
}

/// <summary>Saves a batch of cells against the grid version the screen was showing. The whole batch is
/// refused when it would leave nobody able to manage permissions or staff, or to approve a key.</summary>
public sealed class SavePermissions(IJalnovoDb db, PermissionGrid grid, ICurrentSession session,
    IPermissionService permissions, IAuditLog audit)
{
    public async Task<PermissionsGridDto> Execute(SavePermissionsRequest request, CancellationToken ct)
    {
        var grant = await permissions.Require(session.RequireUser(), "permissions.manage", null, ct);
        var current = await grid.Read(ct);
        // The version is the one the screen loaded. Any save in between changes it, so the whole
        // batch is refused rather than merged over someone else's cells.
        if (request.Version != current.Version)
            throw new ConflictException("Someone else changed the permissions. Reload them and try again.", "stale");

        var roles = await db.Roles.AsNoTracking().ToDictionaryAsync(r => r.Id, ct);
        // A mutable copy of the grid, so the batch can be applied without touching current.
        // Current is compared against below to find real changes.
        var cells = current.Cells.ToDictionary(c => c.Key, c => c.Value.ToDictionary(v => v.Key, v => v.Value));
        // A null change list is an empty batch. It still passes the checks below and returns the
        // grid unchanged.
        foreach (var change in request.Changes ?? [])
        {
            // Every change is validated before anything is written, so the first bad one aborts
            // the whole batch.
            var role = roles.GetValueOrDefault(change.RoleId) ?? throw new NotFoundException("Role not found.");
            if (!PermissionKeys.IsKnown(change.PermissionKey ?? ""))
                throw new DomainException("Unknown permission.");
            // A cell the catalog locks for this role's system key may only be set to Allowed.
            if (PermissionCatalog.IsLocked(role.SystemKey ?? "", change.PermissionKey) && change.Value != PermissionValue.Allowed)
                throw new DomainException("Admin always keeps this screen, so nobody can be locked out of it.", "permission_locked");
            if (change.Value == PermissionValue.NeedsApproval && PermissionCatalog.NotApprovable.Contains(change.PermissionKey))
                throw new DomainException($"\"{PermissionCatalog.Find(change.PermissionKey)!.Label}\" can't be approved for someone else. Allow it or not.",
                    "permission_not_approvable");
            // If a batch sets the same cell twice, the later value wins.
            cells[change.RoleId][change.PermissionKey] = change.Value;
        }

        // These are the roles held by active people. Problems judges "nobody can do it" against
        // these, so a role with only deactivated staff doesn't count.
        var withStaff = await db.Users.Where(u => u.Active).Select(u => u.RoleId).Distinct().ToListAsync(ct);
        var problems = PermissionGrid.Problems(cells, withStaff);
        // All problems are reported together, and nothing has been saved yet.
        if (problems.Count > 0) throw new FieldErrorsException(problems, "These changes would leave something nobody can do.");

        // The rows are tracked, so changing a row's Value below is persisted by the single save.
        var rows = await db.RolePermissions.ToListAsync(ct);
        foreach (var (roleId, values) in cells)
            foreach (var (key, value) in values)
            {
                var was = current.Cells[roleId][key];
                // Only cells that differ from the grid before the batch are written and audited. A
                // batch that sets a cell to Allowed and then back to its old value writes nothing.
                if (was == value) continue;
                var row = rows.FirstOrDefault(r => r.RoleId == roleId && r.PermissionKey == key);
                // A cell with no stored row gets one added; an existing row is updated in place.
                if (row is null) db.RolePermissions.Add(new RolePermission { RoleId = roleId, PermissionKey = key, Value = value });
                else row.Value = value;
                var name = roles[roleId].Name;
                // The old and new value are audited with the role's name at the time, which
                // PermissionsHistory reads back.
                audit.Write(new AuditRecord("permissions.changed", nameof(Role), roleId.ToString(),
                    new { Role = name, Key = key, Value = was }, new { Role = name, Key = key, Value = value }, grant.ApprovedByUserId));
            }
        await db.SaveChangesAsync(ct);
        // A re-read after the save, so the returned grid carries the new version for the next
        // save.
        return await grid.Read(ct);
    }
}

/// <summary>The latest permission and role changes, newest first, from the audit log.</summary>
public sealed class PermissionsHistory(IJalnovoDb db, ICurrentSession session, IPermissionService permissions)
{
    /// <summary>
    /// These are the same action names that SavePermissions and RoleCommands write.
    /// </summary>
    private static readonly string[] Actions = ["permissions.changed", "role.created", "role.renamed", "role.deleted"];

    public async Task<IReadOnlyList<PermissionChangeDto>> Execute(CancellationToken ct)
    {
        await permissions.Require(session.RequireUser(), "permissions.manage", null, ct);
        // The newest 200 entries. Each one looks up the acting user's current name, and the
        // display falls back to the stored Actor and then "?".
        var rows = await db.AuditEntries.AsNoTracking()
            .Where(a => Actions.Contains(a.Action))
            .OrderByDescending(a => a.At).Take(200)
            .Select(a => new { a.At, a.Actor, a.Action, a.OldValueJson, a.NewValueJson,
                Name = db.Users.Where(u => u.Id == a.UserId).Select(u => u.Name).FirstOrDefault() })
            .ToListAsync(ct);
        return rows.Select(a =>
        {
            var before = Fields(a.OldValueJson);
            var after = Fields(a.NewValueJson);
            // A cell change shows the values; a role change shows the role's name before and after.
            var cell = a.Action == "permissions.changed";
            // The role is taken from the new values first and then the old ones, so a deletion,
            // which has no new values, still names the role. A cell change shows its value before
            // and after; a role change shows its name before and after.
            return new PermissionChangeDto(a.At, a.Name ?? a.Actor ?? "?", a.Action switch
                {
                    "role.created" => "Role added",
                    "role.renamed" => "Role renamed",
                    "role.deleted" => "Role deleted",
                    _ => "Permission changed",
                },
                after.GetValueOrDefault("role") ?? before.GetValueOrDefault("role") ?? "",
                after.GetValueOrDefault("key") ?? "",
                before.GetValueOrDefault(cell ? "value" : "role"), after.GetValueOrDefault(cell ? "value" : "role"));
        }).ToList();
    }

    /// <summary>
    /// Flattens a JSON object's top-level properties to strings. Null JSON or a non-object gives an
    /// empty map, and a JSON null becomes null.
    /// </summary>
    private static Dictionary<string, string?> Fields(string? json)
    {
        if (json is null) return [];
        using var doc = JsonDocument.Parse(json);
        // Values are turned into strings before the document is disposed at the end of the method.
        return doc.RootElement.ValueKind != JsonValueKind.Object ? []
            : doc.RootElement.EnumerateObject().ToDictionary(p => p.Name,
                p => p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.ToString());
    }
}

/// <summary>Adds, renames and deletes roles. A new role starts with nothing allowed, or as a copy of
/// another; built-in roles and roles someone still has stay.</summary>
public sealed class RoleCommands(IJalnovoDb db, PermissionGrid grid, ICurrentSession session,
    IPermissionService permissions, IAuditLog audit)
{
    /// <summary>
    /// Validates the name and optionally copies another role, then saves and returns the grid. A
    /// missing source role throws before anything is added.
    /// </summary>
    public async Task<PermissionsGridDto> Create(CreateRoleRequest request, CancellationToken ct)
    {
        var grant = await Require(ct);
        var role = new Role { Name = await ValidName(request.Name, null, ct) };
        Role? from = null;
        if (request.CopyFromRoleId is { } fromId)
        {
            // The source is read without tracking; only its values are copied.
            from = await db.Roles.AsNoTracking().Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == fromId, ct)
                ?? throw new NotFoundException("Role not found.");
            role.CanUseAdminSite = from.CanUseAdminSite;
            // Each copied permission is re-pointed at the new role, keeping the key and value.
            role.Permissions.AddRange(from.Permissions.Select(p =>
                new RolePermission { RoleId = role.Id, PermissionKey = p.PermissionKey, Value = p.Value }));
        }
        db.Roles.Add(role);
        audit.Write(new AuditRecord("role.created", nameof(Role), role.Id.ToString(), null,
            new { Role = role.Name, CopiedFrom = from?.Name }, grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
        return await grid.Read(ct);
    }

    public async Task<PermissionsGridDto> Rename(Guid id, RenameRoleRequest request, CancellationToken ct)
    {
        var grant = await Require(ct);
        var role = await db.Roles.FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new NotFoundException("Role not found.");
        // Refuses early if the screen's row version is already out of date.
        if (role.RowVersion != request.RowVersion)
            throw new ConflictException("This role was changed by someone else. Reload and try again.", "stale");
        // The original value is set to the version the screen saw, so EF Core's concurrency check
        // also catches a change made between this read and the save. That case surfaces as
        // DbUpdateConcurrencyException and is turned into the same conflict below.
        db.Entry(role).Property(r => r.RowVersion).OriginalValue = request.RowVersion;

        var before = role.Name;
        // The role itself is excluded from the clash check, so it can keep its name or change only
        // its case.
        role.Name = await ValidName(request.Name, id, ct);
        audit.Write(new AuditRecord("role.renamed", nameof(Role), id.ToString(),
            new { Role = before }, new { Role = role.Name }, grant.ApprovedByUserId));
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new ConflictException("This role was changed by someone else. Reload and try again.", "stale"); }
        return await grid.Read(ct);
    }

    /// <summary>
    /// Refuses built-in roles and roles still held, then removes the role's permission rows with it
    /// in one save.
    /// </summary>
    public async Task<PermissionsGridDto> Delete(Guid id, CancellationToken ct)
    {
        var grant = await Require(ct);
        var role = await db.Roles.FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new NotFoundException("Role not found.");
        // Sign-in, setup and the staff tiers find the built-in roles by their key.
        if (role.SystemKey is not null)
            throw new DomainException("Built-in roles can't be deleted. Rename it instead.", "role_built_in");
        // This counts every user holding the role, active or not, unlike the active-only check in
        // SavePermissions.
        if (await db.Users.AnyAsync(u => u.RoleId == id, ct))
            throw new DomainException($"Some people still have the role {role.Name}. Give them another role first.", "role_in_use");

        db.RolePermissions.RemoveRange(await db.RolePermissions.Where(p => p.RoleId == id).ToListAsync(ct));
        db.Roles.Remove(role);
        audit.Write(new AuditRecord("role.deleted", nameof(Role), id.ToString(),
            new { Role = role.Name }, null, grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
        return await grid.Read(ct);
    }

    /// <summary>
    /// The one permission check shared by all three role commands.
    /// </summary>
    private Task<PermissionGrant> Require(CancellationToken ct) =>
        permissions.Require(session.RequireUser(), "permissions.manage", null, ct);

    /// <summary>Trimmed, 2 to 40 characters, and no other role by that name in any case.</summary>
    private async Task<string> ValidName(string name, Guid? exceptId, CancellationToken ct)
    {
        // A null name is refused by the same length rule as any other name. The trimmed form is
        // what gets stored.
        var trimmed = (name ?? "").Trim();
        // The length is measured after trimming, so " ab " becomes "ab" and passes at 2
        // characters.
        if (trimmed.Length is < 2 or > 40)
            throw new DomainException("The role name must be 2 to 40 characters.", "name_invalid");
        var upper = trimmed.ToUpperInvariant();
        // Both sides are upper-cased, so "Bar" clashes with "BAR". On create, exceptId is null and
        // every role is compared.
        if (await db.Roles.AnyAsync(r => r.Id != exceptId && r.Name.ToUpper() == upper, ct))
            throw new DomainException($"There is already a role called {trimmed}.", "name_taken");
        return trimmed;
    }
}
