namespace Jalnovo.Application.Money;

/// <summary>Total debits, total credits and the difference (must be 0 when balanced).</summary>
public sealed record TrialBalanceDto(decimal Debits, decimal Credits, decimal Difference);
