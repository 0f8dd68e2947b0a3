/*
 * Defines the ledger account entity and the standard account codes. LedgerAccountCodes gives each
 * code a constant and groups the money-holding accounts in Money. Defaults pairs every standard
 * code with a display name and an account type.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Ledger;

/// <summary>
/// A general-ledger account. Codes are stable, human-readable identifiers.
/// </summary>
public class LedgerAccount : VersionedEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public AccountType Type { get; set; }
    /// <summary>
    /// Active defaults to true, so a new account stays active until it is switched off.
    /// </summary>
    public bool Active { get; set; } = true;
}

/// <summary>
/// Codes of the standard ledger accounts.
/// </summary>
public static class LedgerAccountCodes
{
    public const string Cash = "CASH";
    public const string MPesa = "MPESA";
    public const string Bank = "BANK";
    public const string CardClearing = "CARD_CLEARING";
    public const string Sales = "SALES";
    public const string VatPayable = "VAT_PAYABLE";
    public const string Stock = "STOCK";
    public const string CostOfSales = "COST_OF_SALES";
    public const string StockLoss = "STOCK_LOSS";
    public const string Expenses = "EXPENSES";
    public const string SupplierPayables = "SUPPLIER_PAYABLES";
    public const string Rounding = "ROUNDING";
    public const string Safe = "SAFE";
    /// <summary>
    /// CashOverShort is an expense account in Defaults and is not one of the Money accounts.
    /// </summary>
    public const string CashOverShort = "CASH_OVER_SHORT";
    // Opening entries post against equity.
    public const string OpeningBalances = "OPENING_BALANCES";
    // Owner movements post against equity accounts.
    public const string OwnersCapital = "OWNERS_CAPITAL";
    public const string OwnersDrawings = "OWNERS_DRAWINGS";
    /// <summary>
    /// In Defaults, BankCharges is an expense account and OtherIncome is an income account.
    /// </summary>
    public const string BankCharges = "BANK_CHARGES";
    public const string OtherIncome = "OTHER_INCOME";

    /// <summary>
    /// The accounts that hold money.
    /// </summary>
    public static readonly IReadOnlySet<string> Money = new HashSet<string>
        { Cash, Safe, Bank, MPesa, CardClearing };

    /// <summary>
    /// Lists each of the 19 codes above exactly once, with a name and a type. All five Money codes
    /// are Asset here, and Stock is also an Asset even though it is not in Money.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Name, AccountType Type)> Defaults =
    [
        (Cash, "Cash", AccountType.Asset),
        (MPesa, "M-Pesa", AccountType.Asset),
        (Bank, "Bank", AccountType.Asset),
        (CardClearing, "Card clearing", AccountType.Asset),
        (Sales, "Sales", AccountType.Income),
        (VatPayable, "VAT payable", AccountType.Liability),
        (Stock, "Stock", AccountType.Asset),
        (CostOfSales, "Cost of sales", AccountType.Expense),
        (StockLoss, "Stock loss", AccountType.Expense),
        (Expenses, "Expenses", AccountType.Expense),
        (SupplierPayables, "Supplier payables", AccountType.Liability),
        (Rounding, "Rounding", AccountType.Income),
        (Safe, "Safe", AccountType.Asset),
        (CashOverShort, "Cash over/short", AccountType.Expense),
        (OpeningBalances, "Opening balances", AccountType.Equity),
        (OwnersCapital, "Owner's capital", AccountType.Equity),
        (OwnersDrawings, "Owner's drawings", AccountType.Equity),
        (BankCharges, "Bank charges", AccountType.Expense),
        (OtherIncome, "Other income", AccountType.Income),
    ];
}
