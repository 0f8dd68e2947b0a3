using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Money;

/// <summary>
/// One amount in its three reporting views. Kept arithmetic rather than referenced as a
/// table: <c>Gross = Net + Vat</c> holds at the line grain, so summing lines still composes.
/// </summary>
public readonly record struct LineAmounts(decimal Gross, decimal Net, decimal Vat)
{
    public static readonly LineAmounts Zero = new(0m, 0m, 0m);

    /// <summary>
    /// Each view is summed on its own, so if every line has Gross = Net + Vat, the total keeps that
    /// equality.
    /// </summary>
    public static LineAmounts operator +(LineAmounts a, LineAmounts b) =>
        new(a.Gross + b.Gross, a.Net + b.Net, a.Vat + b.Vat);
}
