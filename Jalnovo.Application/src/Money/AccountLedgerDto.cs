namespace Jalnovo.Application.Money;

/// <summary>An account's ledger over a period: opening balance, each line, and the closing balance.</summary>
public sealed record AccountLedgerDto(string Code, string Name, DateOnly From, DateOnly To, decimal Opening, IReadOnlyList<LedgerLineDto> Lines, decimal Closing);
