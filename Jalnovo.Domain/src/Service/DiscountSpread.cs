using Jalnovo.Domain.Money;

namespace Jalnovo.Domain.Service;

/// <summary>How a ticket's discount is shared out between its lines. One rule, because two of them means the receipt's discount
/// column doesn't add up to the ticket's.</summary>
public static class DiscountSpread
{
    /// <summary>How a given discount amount is shared out between a set of lines, in proportion to what each
    /// is worth. The pieces are rounded, so checks the sum: whatever rounding left over is added to the
    /// most expensive line, so what is taken off each line adds back up to the whole.</summary>
    public static IReadOnlyList<decimal> Spread(decimal discount, IReadOnlyList<decimal> amounts)
    {
        var shares = new decimal[amounts.Count];
        var total = amounts.Sum();
        // No discount, or lines worth nothing, give all zeros rather than dividing by zero.
        if (discount <= 0 || total <= 0) return shares;
        // A discount larger than the lines is capped, so no share goes below the line's value.
        discount = Math.Min(discount, total);

        for (var i = 0; i < amounts.Count; i++)
            shares[i] = MoneyMath.Round(amounts[i] * discount / total);

        // Splitting a percentage into pieces leaves a little over or under, and the receipt must still
        // add up to exactly what the ticket says. The leftover is given to the biggest line.
        var biggest = 0;
        for (var i = 1; i < amounts.Count; i++)
            if (amounts[i] > amounts[biggest]) biggest = i;
        // Ties go to the first line. With an empty list this still indexes shares[0], so callers
        // pass at least one amount.
        shares[biggest] += discount - shares.Sum();

        return shares;
    }
}
