using System.Globalization;
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Stock;

/// <summary>A pack an item also comes in, and how many base units it holds: a crate of 25 bottles.</summary>
public sealed record StockPack(string Name, decimal Factor);

/// <summary>Something kept on the floor and counted. Every quantity is held in its base unit;
/// packs are only other ways of entering and showing it.</summary>
public class StockItem : VersionedEntity
{
    public string Name { get; set; } = "";
    public StockCategory Category { get; set; }
    public StockUnit BaseUnit { get; set; }
    /// <summary>Smallest first, each worth more than one base unit.</summary>
    public List<StockPack> Packs { get; set; } = [];
    public bool Active { get; set; } = true;
    /// <summary>Moving average cost of one base unit.</summary>
    public decimal AverageCost { get; set; }

    public string BaseUnitName => UnitName(BaseUnit);

    /// <summary>The biggest pack, or the base unit when there is none.</summary>
    public string LargestUnit => Packs.OrderByDescending(p => p.Factor).FirstOrDefault()?.Name ?? BaseUnitName;

    /// <summary>The base unit, then the packs from the smallest.</summary>
    public IEnumerable<string> UnitNames => Packs.OrderBy(p => p.Factor).Select(p => p.Name).Prepend(BaseUnitName);

    public static string UnitName(StockUnit unit) => unit.ToString().ToLowerInvariant();

    /// <summary>How many base units one <paramref name="unit"/> holds.</summary>
    public decimal FactorOf(string unit)
    {
        var name = (unit ?? "").Trim();
        if (string.Equals(name, BaseUnitName, StringComparison.OrdinalIgnoreCase)) return 1m;
        return Packs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Factor
            ?? throw new DomainException($"{Name} isn't kept in {name}. Use {string.Join(", ", UnitNames)}.", "unit_unknown");
    }

    /// <summary>A base quantity in whole packs and what is left over: "2 crates 3 bottles".</summary>
    public string Describe(decimal quantity)
    {
        var left = Math.Abs(quantity);
        var parts = new List<string>();
        foreach (var pack in Packs.OrderByDescending(p => p.Factor))
        {
            var whole = Math.Floor(left / pack.Factor);
            if (whole <= 0) continue;
            parts.Add(Count(whole, pack.Name));
            left -= whole * pack.Factor;
        }
        if (left != 0 || parts.Count == 0) parts.Add(Count(left, BaseUnitName));
        return (quantity < 0 ? "-" : "") + string.Join(" ", parts);
    }

    private static string Count(decimal n, string unit) =>
        n.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? "" : "s");
}
