namespace Jalnovo.Application.Staff;

/// <summary>Response of the staff list: the caller-visible roster plus the roles the
/// caller may assign.</summary>
public sealed record StaffListDto(
    IReadOnlyList<StaffMemberDto> Members,
    IReadOnlyList<StaffRoleDto> AssignableRoles);
