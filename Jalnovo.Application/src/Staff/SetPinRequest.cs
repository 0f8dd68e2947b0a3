namespace Jalnovo.Application.Staff;

/// <summary>Request body for setting a staff member's PIN, either to
/// <see cref="NewPin"/> or to a generated one when <see cref="Generate"/> is set.</summary>
public sealed record SetPinRequest(string? NewPin, bool Generate, long RowVersion);
