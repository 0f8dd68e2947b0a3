/*
 * Immutable input records for four money operations: an expense, a supplier payment, a move
 * between accounts, and owner money in or out. They only carry data and add no checks or defaults.
 */
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Money;

public sealed record ExpenseRequest(
    DateOnly? Date,
    decimal Amount,
    Guid CategoryId,
    MoneyAccount PaidFrom,
    string Payee,
    string Reference,
    string Note,
    Guid? AttachmentFileId);

/// <summary>
/// DeliveryIds is a mutable list, so record equality compares the list reference, not its contents.
/// </summary>
public sealed record SupplierPaymentRequest(
    Guid SupplierId,
    decimal Amount,
    MoneyAccount PaidFrom,
    string Reference,
    DateOnly? Date,
    List<Guid> DeliveryIds);

public sealed record MoveMoneyRequest(
    MoneyAccount From,
    MoneyAccount To,
    decimal Amount,
    decimal? Fee,
    string Reference,
    DateOnly? Date);

/// <summary>
/// TookOut selects which way the owner's money moves for Account.
/// </summary>
public sealed record OwnerMoneyRequest(
    bool TookOut,
    MoneyAccount Account,
    decimal Amount,
    string Note,
    DateOnly? Date);
