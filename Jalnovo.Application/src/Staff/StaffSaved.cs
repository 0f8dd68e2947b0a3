namespace Jalnovo.Application.Staff;

/// <summary>Response of the create/edit endpoints. <see cref="TemporaryPin"/> is the
/// shown-once login PIN.</summary>
public sealed record StaffSaved(StaffMemberDto Member, string? TemporaryPin);
