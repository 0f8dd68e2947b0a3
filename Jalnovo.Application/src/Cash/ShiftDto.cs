/*
 * Carries one cash shift as a flat, immutable record: who opened it and where, the opening float
 * and cash movements, mobile and card tallies, the submitted count and its result, the receipt
 * range, and lookup lists.
 */
using Jalnovo.Application.Money;

namespace Jalnovo.Application.Cash;

/// <summary>
/// As a positional record its equality compares each value, but the dictionary and list members
/// compare by reference, not content; the last two parameters default to zero, so callers can omit
/// them.
/// </summary>
public sealed record ShiftDto(
    Guid Id,
    string Status,
    Guid CashierId,
    string Cashier,
    Guid TerminalId,
    string Terminal,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningFloat,
    decimal CashSettled,
    decimal PayOuts,
    decimal Drops,
    decimal? Expected,
    int MpesaCount,
    decimal MpesaTotal,
    int CardCount,
    decimal CardTotal,
    bool Blind,
    bool CountSubmitted,
    IReadOnlyDictionary<string, int> CountNotes,
    decimal CountCoins,
    decimal? Counted,
    decimal? Difference,
    string? Note,
    string? SignedOffBy,
    int Receipts,
    long? FirstReceipt,
    long? LastReceipt,
    IReadOnlyList<int> Denominations,
    IReadOnlyList<WaiterCashDto> Waiters,
    IReadOnlyList<DrawerMovementDto> Movements,
    IReadOnlyList<ExpenseCategoryDto> Categories,
    int MpesaNoCodeCount = 0,
    decimal MpesaNoCodeTotal = 0m);
