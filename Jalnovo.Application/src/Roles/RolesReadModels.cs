/*
 * Builds the permission grid read model and checks proposed grids for rule breaks. Read loads
 * every role, its stored permission cells and the active users, then fills every key in
 * PermissionKeys.All for each role, using NotAllowed where no cell exists. Built-in roles come
 * first in a fixed order and the rest follow by name. A short hash of role ids, names and cell
 * values serves as the grid's version string.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Roles;

public sealed record RenameRoleRequest(string Name, long RowVersion);

public sealed record PermissionChangeDto(
    DateTimeOffset At,
    string Who,
    string What,
    string Role,
    string Key,
    string? Old,
    string? New);

public sealed class PermissionGrid
{
    private readonly IJalnovoDb db;

    public PermissionGrid(IJalnovoDb db) => this.db = db;

    public async Task<PermissionsGridDto> Read(CancellationToken ct)
    {
        // Sorting happens after the list is loaded. A role whose SystemKey is not in BuiltIn gets
        // index 4, so it sorts after admin at index 3 and then by name.
        var roles = (await db.Roles
            .AsNoTracking()
            .ToListAsync(ct))
            .OrderBy(r => Array.IndexOf(BuiltIn, r.SystemKey) is var i && i >= 0 ? i : BuiltIn.Length)
            .ThenBy(r => r.Name)
            .ToList();
        var cells = await db.RolePermissions.AsNoTracking().ToListAsync(ct);

        var users = await db.Users
            .AsNoTracking()
            .Where(u => u.Active)
            .OrderBy(u => u.Name)
            .Select(u => new { u.RoleId, u.Name })
            .ToListAsync(ct);

        // Each key is looked up by scanning all cells, so the first matching row wins if
        // duplicates exist.
        var grid = roles.ToDictionary(
            r => r.Id,
            r => (IReadOnlyDictionary<string, PermissionValue>)PermissionKeys.All.ToDictionary(
                k => k,
                k => cells.FirstOrDefault(c => c.RoleId == r.Id && c.PermissionKey == k)?.Value
                     ?? PermissionValue.NotAllowed));

        return new PermissionsGridDto(
            Version(roles, grid),
            roles.Select(r => new RoleDto(
                r.Id, r.Name, r.SystemKey,
                [.. users.Where(u => u.RoleId == r.Id).Select(u => u.Name)],
                r.RowVersion)).ToList(),
            PermissionCatalog.All
                .Select(p => new PermissionKeyDto(p.Key, p.Section, p.Label, p.Help, p.Approvable))
                .ToList(),
            grid);
    }

    private static readonly string[] BuiltIn = ["waiter", "cashier", "supervisor", "admin"];

    private static string Version(
        IEnumerable<Role> roles,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, PermissionValue>> grid)
    {
        var b = new StringBuilder();
        // Sorting by Id and by ordinal key makes the hash independent of display order. Users and
        // RowVersion are left out, so staff changes do not change the version.
        foreach (var r in roles.OrderBy(r => r.Id))
        {
            b.Append(r.Id).Append('|').Append(r.Name).Append('\n');
            foreach (var (key, value) in grid[r.Id].OrderBy(c => c.Key, StringComparer.Ordinal))
                b.Append(key).Append('=').Append((int)value).Append(';');
            b.Append('\n');
        }
        // Only the first 16 hex characters, which are 64 bits of the SHA-256 digest, are kept, in
        // lower case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString()))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>Invariants: someone must always be able to approve and to manage permissions.</summary>
    public static Dictionary<string, string> Problems(
        IReadOnlyDictionary<Guid, Dictionary<string, PermissionValue>> grid,
        IReadOnlyCollection<Guid> rolesWithActiveUsers)
    {
        var problems = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (key, who) in new[]
        {
            ("permissions.manage", "change permissions"),
            ("staff.manage", "manage staff")
        })
        {
            // A role counts here only if it both has an active user and holds the key as Allowed.
            var anyone = grid.Any(r => rolesWithActiveUsers.Contains(r.Key)
                && r.Value.GetValueOrDefault(key) == PermissionValue.Allowed);
            if (!anyone) problems[key] = $"Nobody active could {who} any more. Keep it Allowed for a role that has staff.";
        }

        // Unlike the checks above, any role with Allowed is enough here, even one with no active
        // staff.
        foreach (var info in PermissionCatalog.All.Where(p => p.Approvable))
            if (grid.Values.Any(r => r.GetValueOrDefault(info.Key) == PermissionValue.NeedsApproval)
                && !grid.Values.Any(r => r.GetValueOrDefault(info.Key) == PermissionValue.Allowed))
                problems[info.Key] = $"Nobody can approve \"{info.Label}\". Allow it for at least one role.";

        return problems;
    }
}
