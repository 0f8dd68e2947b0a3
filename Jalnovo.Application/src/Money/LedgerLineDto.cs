namespace Jalnovo.Application.Money;

/// <summary>One journal-entry line on an account, with the running balance after it.</summary>
public sealed record LedgerLineDto(Guid EntryId, DateOnly? Date, DateTimeOffset At, string Entry, string? Memo, decimal Debit, decimal Credit, decimal Balance, bool Late);
