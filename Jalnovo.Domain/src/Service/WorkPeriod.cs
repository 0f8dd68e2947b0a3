using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>
/// The business's operating period — created when a manager opens the restaurant, closed only
/// once no session is left open. There is NO day-roll accounting: exactly one period is open per
/// company at a time, tickets simply belong to it while it runs, and orders are refused while
/// none is open. The closed period is a permanent record.
///
/// IsTraining mirrors a training ticket's flag: the period's training data can be told apart
/// from real trading.
/// </summary>
public class WorkPeriod : VersionedEntity, ITrainingData
{
    public bool IsTraining { get; set; }

    /// <summary>When the period was opened.</summary>
    public DateTimeOffset OpenedAt { get; set; }

    /// <summary>The day a client recorded as the business day when it opened this period. Reports
    /// group on this when present; legacy periods (no value) fall back to the <see cref="OpenedAt"/>
    /// calendar date.</summary>
    public DateOnly? BusinessDate { get; set; }

    public Guid OpenedByUserId { get; set; }
    /// <summary>
    /// This is nullable, so a period can exist with no opening terminal recorded.
    /// </summary>
    public Guid? OpenedTerminalId { get; set; }
    /// <summary>
    /// This stays null while the period runs. It is set when close succeeds, and IsOpen turns false
    /// at the same point.
    /// </summary>
    public DateTimeOffset? ClosedAt { get; set; }

    public Guid? ClosedByUserId { get; set; }
    public Guid? ClosedTerminalId { get; set; }

    /// <summary>When the period's sessions were ended. Distinct from <see cref="ClosedAt"/>.</summary>
    public DateTimeOffset? SessionsEndedAt { get; set; }

    /// <summary>A period stays True until close succeeds and ClosedAt is assigned, so a race
    /// between two simultaneous closes is settled by the row version.</summary>
    public bool IsOpen { get; set; } = true;
}
