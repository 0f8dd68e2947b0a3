using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Menu;

public class ModifierGroup : VersionedEntity
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Zero makes the group optional; MaxSelect defaults to a single choice.
    /// </summary>
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; } = 1;
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
    public string? ExternalRef { get; set; }
    public List<ModifierOption> Options { get; set; } = [];

    /// <summary>
    /// Why these limits won't do, or null when they make a workable group.
    /// </summary>
    public static string? Problem(int min, int max, int activeOptions)
    {
        // Checks run in this order, so only the first failing rule is reported.
        if (min < 0)
            return "The minimum can't be below 0.";
        if (max < 1)
            return "The maximum must be at least 1.";
        if (min > max)
            return "The minimum can't be more than the maximum.";
        // Only the minimum is checked against active options; a maximum above the option count
        // still passes.
        if (min > activeOptions)
            return $"There are fewer active options than the minimum to choose.";
        return null;
    }

    /// <summary>How a customer is asked: "choose 1", "choose 1 to 2", "choose up to 3".</summary>
    public static string ChoiceText(int min, int max) =>
        min == max ? $"choose {min}" : min == 0 ? $"choose up to {max}" : $"choose {min} to {max}";
}

public class ModifierOption : Entity
{
    public Guid GroupId { get; set; }
    public string Name { get; set; } = "";
    public decimal PriceAddOn { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Marks the option that starts out chosen.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool Active { get; set; } = true;
}

public class ModifierGroupAssignment : Entity
{
    public Guid GroupId { get; set; }
    /// <summary>Exactly one of CategoryId / MenuItemId is set.</summary>
    public Guid? CategoryId { get; set; }
    public Guid? MenuItemId { get; set; }
}
