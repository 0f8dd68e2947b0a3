/*
 * Rounds a total to a cash unit and keeps the exact amount beside it, so Difference gives the
 * adjustment.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Money;

public readonly record struct RoundedTotal(decimal Exact, decimal Rounded)
{
    public decimal Difference => Rounded - Exact;
}

public static class CashRounding
{
    public static RoundedTotal Apply(decimal total, RoundingRule rule)
    {
        var unit = rule switch { RoundingRule.NearestOne => 1m, RoundingRule.NearestFive => 5m, RoundingRule.NearestTen => 10m, _ => 0m };
        // Unit 0 leaves the total unchanged. For example, 12.5 at NearestFive divides to 2.5,
        // rounds away from zero to 3, and gives 15.
        var rounded = unit == 0 ? total : Math.Round(total / unit, 0, MidpointRounding.AwayFromZero) * unit;
        return new RoundedTotal(total, rounded);
    }
}
