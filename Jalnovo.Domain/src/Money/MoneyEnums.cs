/*
 * Money document vocabulary: document kinds, a Pending/Posted/Rejected lifecycle, the Safe, Bank
 * and Mpesa accounts, and rounding steps.
 */
namespace Jalnovo.Domain.Money;

public enum MoneyDocumentKind
{ Expense, SupplierPayment, MoveMoney, OwnerDrawing, OwnerCapital, OtherIncome,
  OpeningBalances }
public enum MoneyDocumentStatus { Pending, Posted, Rejected }
public enum MoneyAccount
{
    Safe,
    Bank,
    Mpesa
}
public enum RoundingRule { None, NearestOne, NearestFive, NearestTen }
