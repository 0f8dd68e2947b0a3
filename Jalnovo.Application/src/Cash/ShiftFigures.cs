namespace Jalnovo.Application.Cash;

/// <summary>Summed transaction totals for a shift, before the opening float is applied.</summary>
public sealed record ShiftFigures(decimal CashSettled, decimal PayOuts, decimal Drops, int MpesaCount, decimal MpesaTotal, int CardCount, decimal CardTotal, IReadOnlyList<(string Reference, decimal Amount)> PayOutsByCategory, int MpesaNoCodeCount = 0, decimal MpesaNoCodeTotal = 0m)
{
    /// <summary>Expected drawer cash at the end of the shift: starting float plus settled cash, less payouts and drops.</summary>
    public decimal Expected(decimal openingFloat) => openingFloat + CashSettled - PayOuts - Drops;
}
