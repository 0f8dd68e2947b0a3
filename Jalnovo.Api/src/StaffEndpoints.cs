/*
 * Maps the staff administration API under `/api/admin/staff`. Each route delegates to a
 * single-purpose handler resolved from DI, and all of them require an authenticated user through
 * the group-level `RequireAuthorization`. `{id:guid}` constrains matching, so a non-GUID id
 * matches no route here. The three routes whose handlers return a `temporaryPin` mark that field
 * with `RedactOnReplay`. Deactivation sends a row version, and reactivation takes a PIN request
 * just as reset does.
 */
using Jalnovo.Api.Platform;
using Jalnovo.Application.Staff;

namespace Jalnovo.Api.Endpoints;

public static class StaffEndpoints
{
    public static void MapStaffEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/admin/staff").WithTags("Staff").RequireAuthorization();

        group.MapGet("/", (ListStaff list, CancellationToken ct) => list.Execute(ct));

        group.MapGet("/{id:guid}", (Guid id, GetStaffMember get, CancellationToken ct) => get.Execute(id, ct));

        group.MapPost("/", (CreateStaffRequest request, CreateStaff create, CancellationToken ct) =>
                create.Execute(request, ct))
            .RedactOnReplay("temporaryPin");

        group.MapPut("/{id:guid}", (Guid id, UpdateStaffRequest request, UpdateStaff update, CancellationToken ct) =>
            update.Execute(id, request, ct));

        group.MapPost("/{id:guid}/reset-pin", (Guid id, SetPinRequest request, ResetStaffPin reset, CancellationToken ct) =>
                reset.Execute(id, request, ct))
            .RedactOnReplay("temporaryPin");

        group.MapPost("/{id:guid}/deactivate", (Guid id, RowVersionRequest request, DeactivateStaff deactivate, CancellationToken ct) =>
            deactivate.Execute(id, request, ct));

        group.MapPost("/{id:guid}/reactivate", (Guid id, SetPinRequest request, ReactivateStaff reactivate, CancellationToken ct) =>
                reactivate.Execute(id, request, ct))
            .RedactOnReplay("temporaryPin");
    }
}
