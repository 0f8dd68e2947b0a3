using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>A room or area a table sits in: "Bar", "Terrace", "Garden".</summary>
public class Area : VersionedEntity
{
    public const int MaxNameLength = 40;

    public required string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
}

/// <summary>A table on the floor plan. A ticket needs no table.</summary>
public class DiningTable : VersionedEntity
{
    public const int MaxNameLength = 40;

    /// <summary>Shown on the plan and printed on the bill.</summary>
    public required string Name { get; set; } = "";

    /// <summary>
    /// The Area navigation may be left unloaded; AreaId is what holds the link.
    /// </summary>
    public Guid AreaId { get; set; }
    public Area Area { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// A reference held by another system; it is stored here and never read.
    /// </summary>
    public string ExternalRef { get; set; }
    public bool Active { get; set; } = true;
}
