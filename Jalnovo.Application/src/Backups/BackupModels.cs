namespace Jalnovo.Application.Backups;

/// <summary>One saved copy of the system.</summary>
public sealed record BackupRecord(
    string Name,
    DateTimeOffset CreatedAt,
    BackupReason Reason,
    long Size,
    bool Verified,
    bool Encrypted,
    string? Business,
    string? Version,
    string? CopiedTo,
    string? CopyError);

/// <summary>
/// Whether the copies are being kept, kept of late, or not kept at all.
/// </summary>
public sealed record BackupHealth(string State, DateTimeOffset? LastSuccessAt, string Message)
{
    /// <summary>Two days.</summary>
    public static readonly TimeSpan Overdue = TimeSpan.FromHours(48);

    /// <summary>
    /// Only these three states ask for attention; any other state does not.
    /// </summary>
    public bool NeedsAttention => State is "failed" or "overdue" or "copyFailed";
}
