namespace Jalnovo.Application.Staff;

/// <summary>Request body for creating a staff member.</summary>
public sealed record CreateStaffRequest(
    string Name,
    Guid RoleId,
    string? StartingPin,
    string AdminPassword);
