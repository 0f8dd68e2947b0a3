/*
 * Classifies ledger accounts into the five standard accounting categories.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Ledger;

public enum AccountType { Asset, Liability, Equity, Income, Expense }
