namespace Jalnovo.Application.Staff;

/// <summary>Request body for editing a staff member — name and role only.</summary>
public sealed record UpdateStaffRequest(
    string Name,
    Guid RoleId,
    string AdminPassword,
    long RowVersion);
