using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Menu;

public class Category : VersionedEntity
{
    /// <summary>
    /// Bounds for ItemsPerPage when it is set; null falls back to the business default.
    /// </summary>
    public const int MinItemsPerPage = 4;
    public const int MaxItemsPerPage = 60;

    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>How many items sit on one till page for this department. Null uses the business default.</summary>
    public int? ItemsPerPage { get; set; }
}
