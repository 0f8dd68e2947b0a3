/*
 * Splits tax-inclusive amounts into net and VAT. ForLine first rounds the line's gross, then uses
 * VatIncluded to take the VAT out of that rounded gross. The net is what remains, so net plus VAT
 * equals gross. Sum adds line amounts together.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Money;

public static class VatCalculator
{
    /// <summary>
    /// The VAT portion contained inside a tax-inclusive <paramref name="gross"/> amount.
    /// At a 16% rate, gross 1160 holds VAT 160 (160 = 1160 × 16 ÷ 116).
    /// </summary>
    public static decimal VatIncluded(decimal gross, decimal ratePercent)
    {
        EnsureValidRate(ratePercent);
        return ratePercent == 0m ? 0m : MoneyMath.Round(gross * ratePercent / (100m + ratePercent));
    }

    public static LineAmounts ForLine(decimal unitPrice, decimal quantity, decimal ratePercent, bool exempt = false)
    {
        var gross = MoneyMath.Round(unitPrice * quantity);
        // An exempt line skips VatIncluded, so its rate is never checked.
        var vat = exempt ? 0m : VatIncluded(gross, ratePercent);
        return new LineAmounts(gross, gross - vat, vat);
    }

    public static LineAmounts Sum(IEnumerable<LineAmounts> lines) =>
        lines.Aggregate(LineAmounts.Zero, (total, line) => total + line);

    private static void EnsureValidRate(decimal ratePercent)
    {
        // A rate of 100 or more is refused; a rate of 0 is allowed and gives no VAT.
        if (ratePercent is < 0m or >= 100m)
            throw new DomainException("A VAT rate must be from 0 to below 100 percent.");
    }
}
