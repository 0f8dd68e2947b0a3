/*
 * Maps role and permission administration onto two authorized route groups, passing each request
 * straight to GetPermissions, SavePermissions, PermissionsHistory or RoleCommands and returning
 * their results unchanged.
 */
using Jalnovo.Application.Roles;

namespace Jalnovo.Api.Endpoints;

/// <summary>
/// Roles and the permissions they grant.
/// </summary>
public static class PermissionEndpoints
{
    public static void MapPermissionEndpoints(this WebApplication app)
    {
        var g = app.MapGroup("/api/admin/permissions").WithTags("Permissions").RequireAuthorization();

        g.MapGet("/", (GetPermissions get, CancellationToken ct) => get.Execute(ct));
        // Reading and saving share the group root and are told apart only by GET versus PUT.
        g.MapPut("/", (SavePermissionsRequest request, SavePermissions save, CancellationToken ct)
            => save.Execute(request, ct));
        g.MapGet("/history", (PermissionsHistory history, CancellationToken ct) => history.Execute(ct));

        var roles = app.MapGroup("/api/admin/roles").WithTags("Permissions").RequireAuthorization();

        roles.MapPost("/", (CreateRoleRequest request, RoleCommands roleCommands, CancellationToken ct)
            => roleCommands.Create(request, ct));
        // Rename and delete address a role by the guid route segment, so non-GUID ids do not match
        // these routes.
        roles.MapPut("/{id:guid}", (Guid id, RenameRoleRequest request, RoleCommands roleCommands, CancellationToken ct)
            => roleCommands.Rename(id, request, ct));
        roles.MapDelete("/{id:guid}", (Guid id, RoleCommands roleCommands, CancellationToken ct)
            => roleCommands.Delete(id, ct));
    }
}
