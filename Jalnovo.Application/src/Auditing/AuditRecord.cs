namespace Jalnovo.Application.Auditing;

/// <summary>One thing to write to the audit log: what happened, to which entity, the
/// values before and after, and optionally who approved it, who did it and where.</summary>
public sealed record AuditRecord(
    string Action,
    string? EntityType = null,
    string? EntityId = null,
    object? OldValue = null,
    object? NewValue = null,
    Guid? ApprovedByUserId = null,
    Guid? UserId = null,
    Guid? TerminalId = null,
    string? Actor = null);
