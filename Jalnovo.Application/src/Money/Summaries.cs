using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Money;

/// <summary>
/// End-of-day reporting for the owner:
///
///   GP      = Sales (rounding folded in, ex-VAT) − COGS
///   Profit  = GP − Expenses − Stock loss (incl. cash over/short) − Bank charges + Other income
///
/// <para>Every figure is rolled up from posted journal lines whose entry carries the
/// day's <see cref="JournalEntry.BusinessDate"/>; late postings only count when
/// <c>includeLate</c> is set.</para>
///
/// <para>Expenses, "stock loss" and cash over/short are rolled up from the journal
/// itself. Keeping the totals out of here means a new category can never be forgotten
/// -- the classic failure mode of a hand-written report.</para>
/// </summary>
public static class Summaries
{
    public static async Task<DailySummaryDto> For(
        IJalnovoDb db, DateOnly date, bool includeLate, CancellationToken ct)
    {
        // One row per posted journal line for the day, pre-summed by account code.
        // CASH_OVER_SHORT is reported as its own row inside the stock-loss breakdown.
        var lines = await db.JournalLines.AsNoTracking()
            .Join(
                db.JournalEntries,
                l => l.JournalEntryId,
                e => e.Id,
                (l, e) => new
                {
                    Code = l.Account.Code,
                    l.Debit,
                    l.Credit,
                    l.ExpenseCategoryId,
                    l.Memo,
                    e.BusinessDate,
                    e.IsLate,
                    e.SourceType,
                })
            .Where(x => x.BusinessDate == date && (includeLate || !x.IsLate))
            .ToListAsync(ct);

        // Debit minus credit across the day's lines for one account code. A code with no lines
        // gives 0, so every figure below is defined even on an empty day.
        decimal Net(string code) => lines.Where(l => l.Code == code).Sum(l => l.Debit - l.Credit);

        // Expense lines are debits (+), refunds are credits (-). Signs are flipped on
        // the revenue/contra accounts only.
        decimal VatOut      = -Net("VAT_PAYABLE");  // VAT collected net of refunds
        // Rounding credits count as extra takings, so the sign is flipped the same way as sales.
        decimal RoundingNet = -Net("ROUNDING");    // +sales rounding / –over-charges
        // Example: SALES credit 100.00 and ROUNDING credit 0.02 give a SalesNet of 100.02.
        decimal SalesNet    = -Net("SALES") + RoundingNet; // sales ex-VAT, net of sale refunds, rounding folded back in
        decimal CostOfSales = Net("COST_OF_SALES");
        decimal GrossProfit = SalesNet - CostOfSales;

        // ---- expenses, grouped by category (uncategorised -> by account memo) ----
        var categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        decimal CreditNet(string code) => -Net(code); // sign-flip for credit-normal accounts

        // Groups by category name, so two categories with the same name share one row. An id
        // missing from the dictionary falls back to the line's memo. Groups that net to zero, such
        // as an expense fully refunded, are dropped.
        var expenses = lines.Where(l => l.Code == "EXPENSES")
            .GroupBy(l => l.ExpenseCategoryId is Guid id
                ? categories.GetValueOrDefault(id, l.Memo!)
                : string.IsNullOrEmpty(l.Memo) ? "Other" : l.Memo)
            .Select(g => new NamedAmount(g.Key, g.Sum(l => l.Debit - l.Credit)))
            .Where(x => x.Amount != 0)
            .OrderByDescending(x => x.Amount)
            .ToList();
        // Summed after the zero filter, which changes nothing because dropped groups contribute 0.
        decimal expenseTotal = expenses.Sum(x => x.Amount);

        // ---- stock loss, broken into the reasons a manager actually reads ---------
        // Waste, pour voids and stock counts all debit the same account, so collapsing
        // them loses exactly the detail the owner needs. Anything else is "Other".
        var lossLines = lines.Where(l => l.Code == "STOCK_LOSS").ToList();

        // Debit-normal, so a shortage is positive and adds to stock loss, while an overage is
        // negative and reduces it.
        decimal cashOverShort = Net("CASH_OVER_SHORT");

        var lossBreakdown = lossLines
            .GroupBy(l => l.SourceType switch
            {
                "Waste"             => "Waste",
                "StockVoid"         => "Poured voids",
                "StockCount"        => "Count variance",
                _                   => "Other stock loss",
            })
            .Select(g => new NamedAmount(g.Key, g.Sum(l => l.Debit - l.Credit)))
            .Append(new NamedAmount("Cash over/short", cashOverShort))
            .Where(x => x.Amount != 0)
            .ToList();

        // Includes cash over/short, so the profit line below must not subtract it again.
        decimal stockLoss = lossBreakdown.Sum(x => x.Amount);

        decimal bankCharges = Net("BANK_CHARGES");
        // Flipped so income credits read positive and are added to profit.
        decimal otherIncome = CreditNet("OTHER_INCOME");

        // Gross takings take rounding back out and add VAT. With SALES 100.00, ROUNDING 0.02 and
        // VAT 20.00, this gives 120.00. Margin is null on zero sales rather than dividing by zero.
        // A gross profit of 40 on 100.02 gives a margin of 40.0.
        return new DailySummaryDto(
            date,
            SalesNet - RoundingNet + VatOut,
            VatOut,
            SalesNet,
            CostOfSales,
            GrossProfit,
            SalesNet == 0 ? null : Math.Round(GrossProfit / SalesNet * 100, 1),
            expenseTotal,
            expenses,
            stockLoss,
            lossBreakdown,
            bankCharges,
            otherIncome,
            GrossProfit - expenseTotal - stockLoss - bankCharges + otherIncome,
            await NoRecipe(db, date, ct),
            RoundingNet);
    }

    /// <summary>Names of menu items sold in the day's work periods that have no
    /// recipe lines.</summary>
    public static async Task<IReadOnlyList<string>> NoRecipe(
        IJalnovoDb db, DateOnly date, CancellationToken ct)
    {
        var periods = await BusinessDates.PeriodsOn(db, date, ct);
        // Left as a query rather than materialised, so it is composed into the order-line SQL as a
        // subquery.
        var withRecipe = db.RecipeLines.Select(r => r.MenuItemId);

        // Only active lines with a menu item count. Names are de-duplicated and sorted for a
        // stable list.
        return await db.OrderLines.AsNoTracking()
            .Join(db.Tickets.Where(k => periods.Contains(k.WorkPeriodId)),
                  l => l.TicketId, k => k.Id, (l, k) => l)
            .Where(l => l.Status != OrderLineStatus.Cancelled && l.VoidedAt == null
                     && l.MenuItemId != null && !withRecipe.Contains(l.MenuItemId!.Value))
            .Select(l => l.Name)
            .Distinct()
            .OrderBy(n => n)
            .ToListAsync(ct);
    }
}
