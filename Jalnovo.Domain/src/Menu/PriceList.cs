/*
 * A named price list that menu item prices point to; StandardName and Price2Name hold two list
 * names.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Menu;

public class PriceList : VersionedEntity
{
    public const string StandardName = "Standard";
    public const string Price2Name = "Price 2";

    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool Active { get; set; } = true;
    public string? ExternalRef { get; set; }
}
