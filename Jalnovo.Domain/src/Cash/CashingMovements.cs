using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Cash;

/// <summary>
/// A shift only moves from Open to Closed; IsOpen reads this value.
/// </summary>
public enum ShiftStatus { Open, Closed }
public enum DrawerMovementKind { PayOut, Drop }

/// <summary>
/// One cashier's drawer session on one terminal within a work period.
/// </summary>
public class CashierShift : VersionedEntity, ITrainingData
{
    /// <summary>
    /// Notes are limited to this many characters.
    /// </summary>
    public const int MaxNoteLength = 300;

    public bool IsTraining { get; set; }
    public Guid CashierUserId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid WorkPeriodId { get; set; }

    /// <summary>
    /// OpeningFloat is the cash placed in the drawer at open, and FloatCountsJson records how it
    /// was counted.
    /// </summary>
    public decimal OpeningFloat { get; set; }
    public string? FloatCountsJson { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    public ShiftStatus Status { get; set; } = ShiftStatus.Open;

    // ── Close (blind count) ─────────────────────
    public string? CountJson { get; set; }           // denomination → count
    /// <summary>
    /// Counted, Expected and Difference stay null until the close count happens.
    /// </summary>
    public decimal? Counted { get; set; }
    public DateTimeOffset? CountedAt { get; set; }   // frozen at the first count: the honest age the count stands
    public decimal? Expected { get; set; }           // frozen at close
    /// <summary>
    /// With Counted 950 and Expected 1000, Difference is −50; a shortage is negative.
    /// </summary>
    public decimal? Difference { get; set; }         // Counted − Expected; never judged
    public string? Note { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public Guid? SignedOffByUserId { get; set; }     // the supervisor as counted

    public bool IsOpen => Status == ShiftStatus.Open;
}

/// <summary>
/// Each movement belongs to a shift and also carries its work period and terminal for reporting.
/// </summary>
public class DrawerMovement : Entity, ITrainingData
{
    /// <summary>
    /// Drawer notes allow 200 characters, fewer than the 300 allowed on a shift.
    /// </summary>
    public const int MaxNoteLength = 200;
    public bool IsTraining { get; set; }
    public Guid ShiftId { get; set; }
    public Guid WorkPeriodId { get; set; }
    public DrawerMovementKind Kind { get; set; }
    /// <summary>
    /// Direction comes from Kind, not from the sign of Amount.
    /// </summary>
    public decimal Amount { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// The category name is copied onto the row so later renames do not change it.
    /// </summary>
    public string? CategoryName { get; set; }
    public string? Note { get; set; }
    public Guid ByUserId { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public Guid TerminalId { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>
///   The named scope for a top-up: a small bounded catalog administered by
///   Settings. An operational fact, not audit provenance — the movement row is
///   sealed at its divergence point and never re-reads these names.
/// </summary>
public class ExpenseCategory : VersionedEntity
{
    /// <summary>
    /// Category names are limited to 60 characters.
    /// </summary>
    public const int MaxNameLength = 60;
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    // Retired rather than deleted: old top-ups keep the name they were
    // written under.
    public bool Active { get; set; } = true;

    /// <summary>Catalog seeded by create-if-missing. Never destructive.</summary>
    public static readonly IReadOnlyList<string> Defaults =
        ["Supplies", "Transport", "Casual labour", "Repairs", "Other"];
}
