/*
 * Immutable request records carrying inputs for money commands: other income, opening balances for
 * accounts and suppliers, and reversal or rejection text.
 */
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Money;

public sealed record OtherIncomeRequest(
    MoneyAccount To,
    decimal Amount,
    string Note,
    string Payee,
    DateOnly? Date);

public sealed record OpeningSupplier(Guid SupplierId, decimal Amount);

/// <summary>
/// The account balances and the date are nullable, so a request can leave any of them unset.
/// </summary>
public sealed record OpeningBalancesRequest(
    decimal? Safe,
    decimal? Bank,
    decimal? Mpesa,
    List<OpeningSupplier> Suppliers,
    DateOnly? Date);

public sealed record ReverseMoneyRequest(string Reason);

public sealed record RejectMoneyRequest(string Note);
