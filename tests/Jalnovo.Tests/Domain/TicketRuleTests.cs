/*
 * These tests cover the rules on Ticket and OrderLine. They check which lines count toward totals,
 * how a discount is spread across lines, and how cash rounding and removed payments affect what is
 * due. They also check splitting a line, merging tickets, and how long an edit lock lasts. Each
 * test builds its own ticket.
 */
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Service;

namespace Jalnovo.Tests.Domain;

public class TicketRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 20, 0, 0, TimeSpan.FromHours(3));

    private static Ticket NewTicket(Guid? table = null) => new()
    {
        Number = 1001, TableId = table, OpenedByUserId = Guid.NewGuid(), OpenedAt = Now,
        TerminalId = Guid.NewGuid(), WorkPeriodId = Guid.NewGuid()
    };

    /// <summary>
    /// Every line uses a 16% VAT rate, so the amounts match the VatCalculator cases.
    /// </summary>
    private static OrderLine Line(Ticket t, decimal price, decimal qty, bool gift = false)
    {
        var line = new OrderLine { TicketId = t.Id, Name = "Tusker", UnitPrice = price, VatRate = 16m, IsGift = gift };
        line.SetQuantity(qty);
        t.Lines.Add(line);
        return line;
    }

    [Fact]
    public void Lines_price_with_vat_inside_and_gifts_cancels_and_voids_drop_out_of_the_total()
    {
        var t = NewTicket();
        var beer = Line(t, 386.67m, 3);
        var gift = Line(t, 250m, 1, gift: true);
        var cancelled = Line(t, 100m, 2);
        var voided = Line(t, 100m, 1);
        cancelled.Status = OrderLineStatus.Cancelled;
        voided.VoidedAt = Now;

        Assert.Equal((1160.01m, 1000.01m, 160m), (beer.Gross, beer.Net, beer.Vat));
        Assert.Equal(0m, gift.Gross);
        Assert.False(voided.Counts);
        // Only the beer counts: the gift is worth 0, and the cancelled and voided lines drop out.
        Assert.Equal(1160.01m, t.Total);
        Assert.Equal(1160.01m, t.Subtotal);
    }

    [Fact]
    public void A_discount_is_spread_by_worth_and_the_rounding_leftover_goes_to_the_biggest_line()
    {
        var t = NewTicket();
        var a = Line(t, 100m, 1);
        var b = Line(t, 100m, 1);
        var c = Line(t, 200m, 1);
        Line(t, 500m, 1, gift: true);

        t.SetDiscount(DiscountKind.Amount, 100m, "regular");

        // The 100 is spread over 100, 100 and 200, with the gift left out, giving 25, 25 and 50.
        // The total is 400 − 100 = 300.
        Assert.Equal([25m, 25m, 50m], new[] { a.Discount, b.Discount, c.Discount });
        Assert.Equal(300m, t.Total);
        Assert.Equal(100m, t.DiscountTotal);

        // Each of 10, 10 and 10.01 takes about 0.333 of the 1, rounded to 0.33. The 0.01 left over
        // goes to the biggest weight, 10.01.
        Assert.Equal([0.33m, 0.33m, 0.34m], DiscountSpread.Spread(1m, [10m, 10m, 10.01m]));
        // With all weights at zero there is nothing to spread by, so every share is 0.
        Assert.Equal([0m, 0m], DiscountSpread.Spread(5m, [0m, 0m]));

        // The new discount replaces the old one: 400 − 10% = 360.
        t.SetDiscount(DiscountKind.Percent, 10m, "happy hour");
        Assert.Equal(360m, t.Total);
        t.SetDiscount(null, 0, null);
        Assert.Equal(0m, t.DiscountTotal);

        // The refused discounts are over 100%, more than the 400 that can be discounted, and zero.
        Assert.Throws<DomainException>(() => t.SetDiscount(DiscountKind.Percent, 101m, "x"));
        Assert.Throws<DomainException>(() => t.SetDiscount(DiscountKind.Amount, 400.01m, "more than the discountable lines"));
        Assert.Throws<DomainException>(() => t.SetDiscount(DiscountKind.Amount, 0m, "x"));
    }

    [Fact]
    public void Cash_rounding_sets_what_is_due_and_payments_that_were_removed_do_not_count()
    {
        var t = NewTicket();
        Line(t, 112m, 1);
        t.ApplyRounding(RoundingRule.NearestFive);
        // 112 rounds to the nearest five, 110, so the rounding amount is −2.
        Assert.Equal(-2m, t.RoundingAmount);
        Assert.Equal(110m, t.AmountDue);

        Payment Pay(decimal amount) => new()
        {
            TicketId = t.Id, Type = PaymentType.Cash, Amount = amount, TakenByUserId = Guid.Empty,
            BroughtByUserId = Guid.Empty, TerminalId = Guid.Empty, WorkPeriodId = Guid.Empty
        };
        t.Payments.Add(Pay(50m));
        t.Payments.Add(Pay(60m));
        t.Payments[1].Status = PaymentStatus.Removed;

        // 110 due − 50 paid = 60. The removed 60 payment is not counted.
        Assert.Equal(60m, t.Remaining);
    }

    [Fact]
    public void Splitting_a_line_moves_part_of_its_quantity_onto_a_new_line()
    {
        var t = NewTicket();
        var line = Line(t, 10m, 3);

        // Splitting 1 off a line of 3 at 10 moves 10 to a new line and leaves 20 on the original.
        var taken = line.SplitOff(1);

        Assert.Equal((10m, 20m), (taken.Gross, line.Gross));
        Assert.Equal(line.Id, taken.SplitFromLineId);
        // Splitting off the whole remaining 2 returns the line itself. Asking for 3 from 2 is
        // refused.
        Assert.Same(line, line.SplitOff(2));
        Assert.Throws<DomainException>(() => line.SplitOff(3));
    }

    [Fact]
    public void Merging_moves_lines_in_only_from_open_tickets_on_the_same_table_without_a_discount()
    {
        var table = Guid.NewGuid();
        var into = NewTicket(table);
        var other = NewTicket(table);
        into.Note = "window";
        other.Note = "birthday";
        Line(into, 100m, 1);
        Line(other, 50m, 2);
        var elsewhere = NewTicket(Guid.NewGuid());
        Line(elsewhere, 70m, 1);

        // One ticket is on another table, so the whole merge is refused and nothing moves.
        Assert.Throws<DomainException>(() => into.MergeIn([other, elsewhere], Now));
        Assert.Single(other.Lines);                            // nothing moved

        into.MergeIn([other], Now);

        // 100 + 2 × 50 = 200. The merged ticket is marked Merged and points at the ticket it went
        // into. Notes are joined with " / ". A ticket cannot be merged into itself.
        Assert.Equal(200m, into.Total);
        Assert.Empty(other.Lines);
        Assert.Equal((TicketStatus.Merged, into.Id), (other.Status, other.MergedIntoTicketId));
        Assert.Equal("window / birthday", into.Note);
        Assert.Throws<DomainException>(() => into.MergeIn([into], Now));
    }

    [Fact]
    public void A_lock_lapses_after_its_lifetime()
    {
        var t = NewTicket();
        t.TakeLock(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Now);

        // The lock is still live 89 seconds in. Once exactly LockLifetime has passed it has
        // lapsed, so the expiry moment itself counts as expired.
        Assert.NotNull(t.LockAt(Now + TimeSpan.FromSeconds(89)));
        Assert.Null(t.LockAt(Now + Ticket.LockLifetime));
        t.ClearLock();
        Assert.Null(t.LockAt(Now));
    }
}
