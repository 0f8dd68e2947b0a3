/*
 * One day's profit summary, from sales including VAT down to net, with breakdowns of expenses by
 * category and of stock loss. Rounding defaults to zero.
 */
namespace Jalnovo.Application.Money;

public sealed record DailySummaryDto(
    DateOnly Date,
    decimal SalesInclVat,
    decimal Vat,
    decimal NetSales,
    decimal CostOfSales,
    decimal GrossProfit,
    decimal? GrossMarginPercent,
    decimal Expenses,
    IReadOnlyList<NamedAmount> ExpensesByCategory,
    decimal StockLossAndCash,
    IReadOnlyList<NamedAmount> StockLossParts,
    decimal BankCharges,
    decimal OtherIncome,
    decimal Net,
    IReadOnlyList<string> NoRecipeItems,
    decimal Rounding = 0);
