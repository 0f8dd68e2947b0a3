using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

/// <summary>A count of one location. Submitted for approval; the approved count posts its differences.</summary>
public class StockCount : VersionedEntity
{
    public Guid LocationId { get; set; }
    public StockCountKind Kind { get; set; }
    /// <summary>The first count, which sets the opening stock.</summary>
    public bool IsOpening { get; set; }
    public StockCountStatus Status { get; set; }
    public DateTimeOffset AsAt { get; set; }
    public Guid CountedByUserId { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public string? RejectNote { get; set; }
    public decimal? VarianceValue { get; set; }
    public List<StockCountLine> Lines { get; set; } = [];
}

/// <summary>One item of a count: what was entered per unit, and the total in base units.</summary>
public class StockCountLine : Entity
{
    public Guid CountId { get; set; }
    public Guid StockItemId { get; set; }
    /// <summary>Unit name → quantity, as typed.</summary>
    public Dictionary<string, decimal> Entered { get; set; } = [];
    public decimal? Counted { get; set; }
    public decimal? Expected { get; set; }
    public decimal? UnitCost { get; set; }

    public decimal? Difference => Counted - Expected;
}
