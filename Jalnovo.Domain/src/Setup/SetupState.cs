using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Setup;

/// <summary>The setup wizard's state: one row, created on first use. Only hashes of the setup token
/// and of the wizard's session are kept.</summary>
public class SetupState : Entity
{
    /// <summary>How long the wizard stays locked after five wrong tokens.</summary>
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

    public string? TokenHash { get; set; }
    public DateTimeOffset? TokenCreatedAt { get; set; }
    public int FailedAttempts { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public string? SessionHash { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? BusinessType { get; set; }

    public bool IsComplete => CompletedAt != null;
}

/// <summary>One wizard step's outcome, one row per step.</summary>
public class SetupProgress : Entity
{
    public string Step { get; set; } = "";
    public SetupStepStatus Status { get; set; }
    public string? Summary { get; set; }
    public DateTimeOffset At { get; set; }
}
