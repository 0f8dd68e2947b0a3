using Jalnovo.Domain.People;

namespace Jalnovo.Application.Roles;

/// <summary>
/// The role management grid: roles (columns) × permission keys (rows), with a value per cell.
/// <see cref="Version"/> identifies the grid state a save request was computed against.
/// </summary>
public sealed record PermissionsGridDto(
    string Version,
    IReadOnlyList<RoleDto> Roles,
    IReadOnlyList<PermissionKeyDto> Keys,
    // Cell value per (role, key).
    IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, Domain.People.PermissionValue>> Cells);

/// <summary>One row of the permission grid: a permission key.</summary>
public sealed record PermissionKeyDto(
    string Key,            // "users.delete"
    string Section,        // "Users"
    string Label,          // "Delete Users"
    string Help,           // tooltip explanation
    bool Approvable);

/// <summary>One column: a role.</summary>
public sealed record RoleDto(
    Guid Id,
    string Name,
    string? SystemKey,                  // e.g. "admin"; null for operator-defined roles
    IReadOnlyList<string> Users,
    long RowVersion);

/// <summary>A batch of cell changes.</summary>
public sealed record SavePermissionsRequest(
    string Version,                     // the Version this was computed against
    List<PermissionCellChange> Changes);

/// <summary>
/// One cell edit in a save batch: sets the value of one permission key for one role, in the same
/// (role, key) terms as the grid's cells.
/// </summary>
public sealed record PermissionCellChange(
    Guid RoleId,
    string PermissionKey,
    Domain.People.PermissionValue Value);

/// <summary>
/// Creates a role; when CopyFromRoleId is set the new role starts from that role's data, and when
/// null it starts empty.
/// </summary>
public sealed record CreateRoleRequest(
    string Name,
    Guid? CopyFromRoleId);
