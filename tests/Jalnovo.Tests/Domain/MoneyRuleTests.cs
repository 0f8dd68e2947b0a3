/*
 * These tests cover the money primitives. They check VAT taken out of VAT-inclusive prices, cash
 * rounding to a unit, half-away-from-zero rounding, currency-checked Money arithmetic, and the
 * rules a journal entry must meet to balance.
 */
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money;

namespace Jalnovo.Tests.Domain;

public class MoneyRuleTests
{
    [Fact]
    public void Vat_is_taken_out_of_inclusive_prices_and_net_plus_vat_is_gross()
    {
        // 1160 × 16 / 116 = 160. At a 0% rate there is no VAT.
        Assert.Equal(160m, VatCalculator.VatIncluded(1160m, 16m));
        Assert.Equal(0m, VatCalculator.VatIncluded(1160m, 0m));

        // Gross is 386.67 × 3 = 1160.01. VAT is 1160.01 × 16 / 116 = 160.0013…, which rounds to
        // 160. Net is the remainder, 1000.01, so net plus VAT equals gross exactly.
        var line = VatCalculator.ForLine(386.67m, 3, 16m);
        Assert.Equal(new LineAmounts(1160.01m, 1000.01m, 160m), line);
        // An exempt line puts the whole gross into net.
        Assert.Equal(new LineAmounts(1160.01m, 1160.01m, 0m), VatCalculator.ForLine(386.67m, 3, 16m, exempt: true));
        Assert.Equal(line + line, VatCalculator.Sum([line, line]));

        // A 100% rate and a negative rate are both refused.
        Assert.Throws<DomainException>(() => VatCalculator.VatIncluded(100m, 100m));
        Assert.Throws<DomainException>(() => VatCalculator.VatIncluded(100m, -1m));
    }

    [Theory]
    [InlineData(12.50, RoundingRule.NearestFive, 15)]
    [InlineData(-12.50, RoundingRule.NearestFive, -15)]
    [InlineData(12, RoundingRule.NearestFive, 10)]
    [InlineData(1234.5, RoundingRule.NearestTen, 1230)]
    [InlineData(99.5, RoundingRule.NearestOne, 100)]
    [InlineData(99.37, RoundingRule.None, 99.37)]
    public void Cash_rounding_goes_to_the_unit_midpoint_away_from_zero(decimal total, RoundingRule rule, decimal rounded)
    {
        var r = CashRounding.Apply(total, rule);
        Assert.Equal(rounded, r.Rounded);
        Assert.Equal(rounded - total, r.Difference);
    }

    [Fact]
    public void Money_rounds_half_away_from_zero_and_never_mixes_currencies()
    {
        // 2.125 rounds to 2.13, where bankers' rounding would give 2.12.
        Assert.Equal(2.13m, MoneyMath.Round(2.125m));
        Assert.Equal(-2.13m, MoneyMath.Round(-2.125m));
        Assert.Equal(new Money(15m, "KES"), new Money(10m, "KES") + new Money(5m, "KES"));
        Assert.Equal(new Money(3.33m, "KES"), (new Money(10m, "KES") * 0.333m).Round());
        // "KES" and "kes" count as different currencies, so adding them is refused.
        Assert.Throws<DomainException>(() => new Money(1m, "KES") + new Money(1m, "kes"));
    }

    [Fact]
    public void A_journal_entry_balances_in_whole_cents_on_two_or_more_one_sided_lines()
    {
        // Builds a sale entry from the given lines. Only the lines vary between cases.
        JournalEntryDraft Entry(params JournalLineDraft[] lines) => new(DateTimeOffset.UtcNow, "sale", "Ticket", "1", lines);

        // 116 debited against 100 + 16 credited balances.
        Entry(JournalLineDraft.Dr("1000", 116m), JournalLineDraft.Cr("4000", 100m), JournalLineDraft.Cr("2100", 16m)).EnsureBalanced();

        // The failing cases in turn are: a single line, a one-cent gap, amounts in fractions of a
        // cent, a line that is both debit and credit next to a zero line, and negative amounts.
        Assert.Throws<UnbalancedEntryException>(() => Entry(JournalLineDraft.Dr("1000", 10m)).EnsureBalanced());
        Assert.Throws<UnbalancedEntryException>(() => Entry(JournalLineDraft.Dr("1000", 10m), JournalLineDraft.Cr("4000", 9.99m)).EnsureBalanced());
        Assert.Throws<UnbalancedEntryException>(() => Entry(JournalLineDraft.Dr("1000", 10.005m), JournalLineDraft.Cr("4000", 10.005m)).EnsureBalanced());
        Assert.Throws<UnbalancedEntryException>(() => Entry(new("1000", 5m, 5m), JournalLineDraft.Cr("4000", 0m)).EnsureBalanced());
        Assert.Throws<UnbalancedEntryException>(() => Entry(JournalLineDraft.Dr("1000", -5m), JournalLineDraft.Cr("4000", -5m)).EnsureBalanced());
    }
}
