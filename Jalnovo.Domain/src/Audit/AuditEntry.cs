/*
 * Holds one audit record: when an action happened, who or what did it, which entity it touched,
 * JSON snapshots of the old and new values, and an optional approver.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Audit;

public class AuditEntry : Entity, ITrainingData
{
    public bool IsTraining { get; set; }
    public DateTimeOffset At { get; set; }
    public Guid? UserId { get; set; }
    public Guid? TerminalId { get; set; }
    public string? Actor { get; set; }          // e.g. "system" for background jobs
    /// <summary>
    /// The only required text field; it defaults to empty text, not null.
    /// </summary>
    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? OldValueJson { get; set; }
    public string? NewValueJson { get; set; }
    public Guid? ApprovedByUserId { get; set; }   // the null-able inline second factor (§20)
}
