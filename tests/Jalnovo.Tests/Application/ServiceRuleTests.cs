/*
 * These tests cover the service-side rules: topping up ticket lines, modifier groups and prices,
 * the VAT breakdown and journal posting of a sale, approval permissions, and drawer cash counts.
 * The helpers build a ticket that a fixed waiter opens on a fixed till, add lines of quantity 1 to
 * it, and build payments tied to its work period. Each test starts from a fresh ticket, so no
 * ticket state passes between tests.
 */
using Jalnovo.Application.Cash;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settling;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Service;

namespace Jalnovo.Tests.Application;

public class ServiceRuleTests
{
    /// <summary>
    /// A fixed clock, so every ticket, line and payment in a test carries the same timestamp.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 20, 0, 0, TimeSpan.FromHours(3));
    /// <summary>
    /// Both ids are created once and shared by all helpers. The top-up theory depends on this:
    /// passing Waiter again counts as the same waiter.
    /// </summary>
    private static readonly Guid Waiter = Guid.NewGuid(), Till = Guid.NewGuid();

    private static Ticket NewTicket() => new()
    {
        Number = 1001, OpenedByUserId = Waiter, OpenedAt = Now, TerminalId = Till, WorkPeriodId = Guid.NewGuid()
    };

    /// <summary>
    /// The line goes straight into t.Lines with quantity 1. It does not pass through
    /// TicketLines.Add, so it is never merged into an existing line.
    /// </summary>
    private static OrderLine Line(Ticket t, decimal price, decimal rate, bool exempt = false, bool gift = false)
    {
        var line = new OrderLine { TicketId = t.Id, Name = "x", UnitPrice = price, VatRate = rate, VatExempt = exempt, IsGift = gift };
        line.SetQuantity(1);
        t.Lines.Add(line);
        return line;
    }

    private static Payment Pay(Ticket t, PaymentType type, decimal amount) => new()
    {
        TicketId = t.Id, Type = type, Amount = amount, TakenByUserId = Waiter, BroughtByUserId = Waiter,
        TerminalId = Till, WorkPeriodId = t.WorkPeriodId
    };

    /// <summary>
    /// Every row changes one thing from the first line, which has options "a,b", price 650, no
    /// note, the same waiter and is not yet printed. Only the first row keeps all of these and so
    /// tops up.
    /// </summary>
    [Theory]
    [InlineData("a,b", 650, null, true, false, false)]          // the same again: topped up
    [InlineData("b", 650, null, true, false, true)]             // other options
    [InlineData("a,b", 700, null, true, false, true)]           // the price changed since
    [InlineData("a,b", 650, "no onion", true, false, true)]     // a line with a note stands alone
    [InlineData("a,b", 650, null, false, false, true)]          // another waiter
    [InlineData("a,b", 650, null, true, true, true)]            // the first has printed
    public void An_item_tops_up_only_an_unprinted_line_of_the_same_options_price_and_waiter(
        string options, decimal price, string? note, bool sameWaiter, bool printed, bool isNew)
    {
        var t = NewTicket();
        var burger = Guid.NewGuid();
        PricedItem Priced(string ids, decimal p) => new(burger, "Burger", null, p, 16m, "Cheese", ids);
        // The first line starts at quantity 2, so the expected quantities below are 2 or 3.
        var first = TicketLines.Add(t, Priced("a,b", 650m), 2, null, Waiter, Till, Now).Line;
        // 2 + 998 is over the limit: refused, and the line keeps its 2
        Assert.Throws<DomainException>(() => TicketLines.Add(t, Priced("a,b", 650m), 998, null, Waiter, Till, Now));
        // The status is set after the refused add, so the 998 case always meets an unprinted line.
        if (printed) first.Status = OrderLineStatus.Printed;

        // The second value says whether a new line was created (true) or the existing one was
        // topped up (false).
        var (line, added) = TicketLines.Add(t, Priced(options, price), 1, note, sameWaiter ? Waiter : Guid.NewGuid(), Till, Now);

        Assert.Equal(isNew, added);
        Assert.Equal(isNew ? 2 : 3, first.Quantity);
        Assert.Equal((price, note), (line.UnitPrice, line.Note));
    }

    [Fact]
    public void An_items_own_modifier_groups_win_over_its_categorys_and_a_list_without_its_price_gives_none()
    {
        // Size is linked both to the item's category and to the item itself. Sauce is linked only
        // through the category. Ice is linked to a different category and a different item, so it
        // matches neither.
        Guid category = Guid.NewGuid(), list = Guid.NewGuid(), size = Guid.NewGuid(), sauce = Guid.NewGuid(), ice = Guid.NewGuid();
        var item = new MenuItem { CategoryId = category, Prices = [new() { PriceListId = list, Price = 650m }] };

        var (own, inherited) = MenuRules.GroupsOf(item,
        [
            new() { GroupId = size, CategoryId = category }, new() { GroupId = size, MenuItemId = item.Id },
            new() { GroupId = sauce, CategoryId = category },
            new() { GroupId = ice, CategoryId = Guid.NewGuid() }, new() { GroupId = ice, MenuItemId = Guid.NewGuid() },
        ]);

        // Size shows only as the item's own group, not again as inherited, because the item's own
        // link wins. Ice appears in neither list.
        Assert.Equal([size], own);
        Assert.Equal([sauce], inherited);
        Assert.Equal(650m, MenuRules.PriceOn(item, list));
        // The item has no price on a list it is not priced on, so the lookup gives null rather
        // than zero.
        Assert.Null(MenuRules.PriceOn(item, Guid.NewGuid()));
    }

    [Fact]
    public void A_sale_shows_vat_by_rate_and_books_payments_against_net_sales_vat_and_rounding_in_balance()
    {
        // Gross is 500 + 120 + 112 = 732. The 300 gift and the voided 80 do not count.
        var t = NewTicket();
        Line(t, 500m, 16m);
        Line(t, 120m, 8m);
        Line(t, 112m, 0m, exempt: true);
        Line(t, 300m, 0m, gift: true);
        Line(t, 80m, 16m).VoidedAt = Now;
        t.SetDiscount(DiscountKind.Percent, 10m, "regular");        // 73.20 off: 450, 108 and 100.80 payable
        t.ApplyRounding(RoundingRule.NearestFive);                   // 658.80 due as 660

        // VAT is taken out of inclusive amounts: 450 × 16 / 116 = 62.068… rounds to 62.07, and 108
        // × 8 / 108 = 8. The exempt 100.80 is shown under its own label.
        Assert.Equal([new("Total includes VAT 16%", 62.07m), new("Total includes VAT 8%", 8m), new VatLineDto("VAT exempt", 100.8m)],
            TicketDetails.VatLines(t));

        // The payments add up to 660, which is the rounded amount due.
        var sale = SalePosting.Draft(t, [Pay(t, PaymentType.Cash, 300m), Pay(t, PaymentType.Cash, 200m), Pay(t, PaymentType.Mpesa, 160m)], t.WorkPeriodId, Now)!;
        sale.EnsureBalanced();
        // The two cash payments book as one CASH line of 500. Each rate gets a SALES net and a
        // VAT_PAYABLE line: 450 − 62.07 = 387.93 and 108 − 8 = 100. The 1.20 that was rounded up
        // is credited to ROUNDING, so debits of 660 equal credits of 660.
        Assert.Equal(
        [
            ("CASH", 500m, 0m), ("MPESA", 160m, 0m), ("SALES", 0m, 387.93m), ("VAT_PAYABLE", 0m, 62.07m),
            ("SALES", 0m, 100m), ("VAT_PAYABLE", 0m, 8m), ("SALES", 0m, 100.8m), ("ROUNDING", 0m, 1.2m),
        ], sale.Lines.Select(l => (l.AccountCode, l.Debit, l.Credit)));

        // 732 − 70 = 662, rounded down to 660. The 2 lost is debited to ROUNDING, which balances
        // 660 paid plus 2 against the 662 of sales and VAT.
        t.SetDiscount(DiscountKind.Amount, 70m, "regular");          // 662 due as 660: a rounding loss
        t.ApplyRounding(RoundingRule.NearestFive);
        var loss = SalePosting.Draft(t, [Pay(t, PaymentType.Card, 660m)], t.WorkPeriodId, Now)!;
        loss.EnsureBalanced();
        Assert.Contains(("ROUNDING", 2m, 0m), loss.Lines.Select(l => (l.AccountCode, l.Debit, l.Credit)));

        // A ticket with no lines and no payments gives no draft at all.
        Assert.Null(SalePosting.Draft(NewTicket(), [], t.WorkPeriodId, Now));
    }

    [Theory]
    [InlineData(ApprovalKind.Void, "order.void", "void")]
    [InlineData(ApprovalKind.Gift, "order.gift", "gift")]
    [InlineData(ApprovalKind.Discount, "order.discount", "discount")]
    [InlineData(ApprovalKind.PriceChange, "order.change_price", "price change")]
    [InlineData(ApprovalKind.Reprint, "ticket.reprint", "reprint")]
    [InlineData(ApprovalKind.Move, "ticket.move", "move")]
    [InlineData(ApprovalKind.Merge, "ticket.merge", "merge")]
    public void Each_approval_kind_asks_for_its_own_approvable_permission(ApprovalKind kind, string key, string noun)
    {
        // Each kind maps to its own permission key and a noun. The catalog must hold that key and
        // mark it approvable.
        Assert.Equal((key, noun), (ApprovalKinds.Permission(kind), ApprovalKinds.Noun(kind)));
        Assert.True(PermissionCatalog.Find(key)!.Approvable);
    }

    [Fact]
    public void A_drawer_count_adds_the_known_notes_and_coins_keeps_through_storage_and_is_set_against_the_expected_cash()
    {
        int[] notes = [1000, 500, 200, 100, 50];
        // Per denomination: 1000 × 5 + 200 × 3 = 5600, plus the second argument 37.5, gives
        // 5637.5. The 20s are skipped because 20 is not in the list, and the third argument, 99,
        // is not used while counts exist.
        var count = new CashCount(new Dictionary<string, int> { ["1000"] = 5, ["200"] = 3, ["20"] = 4 }, 37.5m, 99m);

        Assert.Equal(5637.5m, count.Amount(notes));                           // no 20s in this drawer; the total gives way to the notes
        // Going through JSON and back keeps the same amount.
        Assert.Equal(5637.5m, CashCount.Parse(count.ToJson()).Amount(notes));
        Assert.Equal(480m, CashCount.Parse("{\"total\":480}").Amount(notes)); // a count kept as its total only
        // An all-empty count has no JSON, and parsing null gives a count worth zero.
        Assert.Null(new CashCount(null, null, null).ToJson());
        Assert.Equal(0m, CashCount.Parse(null).Amount(notes));

        var figures = new ShiftFigures(CashSettled: 12_000m, PayOuts: 800m, Drops: 10_000m, 3, 900m, 1, 450m, []);
        // 5000 + 12000 settled − 800 paid out − 10000 dropped = 6200. The other figures do not
        // enter this sum.
        Assert.Equal(6_200m, figures.Expected(5_000m));
    }
}
