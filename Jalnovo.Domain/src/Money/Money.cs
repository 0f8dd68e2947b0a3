using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Money;

/// <summary>
/// A sum of money in a currency. Thin by design: pure values and operations so reports and
/// wallet balances compute identically wherever they run. Never crosses currencies.
/// </summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    public static Money Zero(string currency) => new(0m, currency);
    /// <summary>
    /// The right operand is checked against the left, so mixed currencies throw a DomainException.
    /// The result carries the left currency.
    /// </summary>
    public static Money operator +(Money a, Money b) => new(a.Amount + b.SameCurrency(a).Amount, a.Currency);
    public static Money operator -(Money a, Money b) => new(a.Amount - b.SameCurrency(a).Amount, a.Currency);
    /// <summary>
    /// The result is not rounded: 10.00 * 0.333 gives 3.33000. Call Round for two places.
    /// </summary>
    public static Money operator *(Money a, decimal factor) => new(a.Amount * factor, a.Currency);
    public static Money operator -(Money a) => new(-a.Amount, a.Currency);
    public Money Round(int decimals = 2) => new(MoneyMath.Round(Amount, decimals), Currency);
    public override string ToString() => $"{Currency} {Amount:0.00}";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "eur" and "EUR" count as different
    /// currencies.
    /// </summary>
    private Money SameCurrency(Money other) =>
        Currency == other.Currency
            ? this
            : throw new DomainException($"Cannot combine {Currency} with {other.Currency}.");
}

/// <summary>
/// The one rounding convention, shared by ledger postings and exports. Banker's rounding
/// accumulates bias over many postings; midpoint-away-from-zero matches how cash tills
/// and VAT filings actually work.
/// </summary>
public static class MoneyMath
{
    public static decimal Round(decimal amount, int decimals = 2) =>
        Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
}
