namespace Jalnovo.Application.Money;

/// <summary>Paying cash out: rent, fuel, electricity, a repair - what the day's expenses are for.</summary>
public sealed record ExpenseRequest(
    Guid CategoryId,
    decimal Amount,
    Domain.Money.MoneyAccount PaidFrom,
    string? Payee,
    string? Reference,
    string? Note,
    Guid? AttachmentFileId,
    DateOnly? Date);

/// <summary>Paying a supplier - and which deliveries the payment is for.</summary>
public sealed record SupplierPaymentRequest(
    Guid SupplierId,
    decimal Amount,
    Domain.Money.MoneyAccount PaidFrom,
    string? Reference,
    List<Guid>? DeliveryIds,
    DateOnly? Date);

/// <summary>A movement of money that is not income or spending: a deposit, a withdrawal, an M-Pesa send.</summary>
/// <remarks>
/// <b>Fee</b> is the flat charge the provider deducts on top. Null means none. Recording it
/// writes the charge on the same journal, so one document answers both questions - how
/// much moved and what it cost.
/// </remarks>
public sealed record MoveMoneyRequest(
    decimal Amount,
    Domain.Money.MoneyAccount From,
    Domain.Money.MoneyAccount To,
    string? Reference,
    decimal? Fee,
    DateOnly? Date);

/// <summary>The owner putting money in, or taking money out for themselves.</summary>
public sealed record OwnerMoneyRequest(
    decimal Amount,
    Domain.Money.MoneyAccount Account,
    bool TookOut,
    string? Note,
    DateOnly? Date);

/// <summary>Money that is not a sale: a tip, a refund, cash found in the drawer.</summary>
public sealed record OtherIncomeRequest(
    decimal Amount,
    Domain.Money.MoneyAccount To,
    string? Note,
    string? Payee,
    DateOnly? Date);

/// <summary>What a declined document or reversal request needs said about it.</summary>
public sealed record RejectMoneyRequest(string? Note);

/// <summary>Setting a posted document aside - a request first, if the user may not post it directly.</summary>
public sealed record ReverseMoneyRequest(string? Reason);

/// <summary>The full Money document - what a surface shows.</summary>
public sealed record MoneyDocumentDto(
    Guid Id,
    string Kind,
    string Title,
    string Status,
    DateOnly BusinessDate,
    decimal Amount,
    decimal Fee,
    string? From,
    string? To,
    string? Category,
    Guid? SupplierId,
    string? Supplier,
    string? Payee,
    string? Reference,
    string? Note,
    bool HasAttachment,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string? ApprovedBy,
    string? RejectNote,
    string? ReversalStatus,
    string? ReversalReason,
    Guid? JournalEntryId,
    Guid? ReversalEntryId,
    string? Warning,
    IReadOnlyList<Domain.Money.OpeningLine>? OpeningLines = null);

/// <summary>
/// The safe, bank and M-Pesa balances to start the cash book from, with what the shop owes its
/// suppliers on the same day.
/// </summary>
public sealed record OpeningBalancesRequest(
    decimal? Safe,
    decimal? Bank,
    decimal? Mpesa,
    List<OpeningSupplier>? Suppliers,
    DateOnly? Date);

/// <summary>One supplier's opening balance: what the shop owed it before day one of the book.</summary>
public sealed record OpeningSupplier(Guid SupplierId, decimal Amount);
