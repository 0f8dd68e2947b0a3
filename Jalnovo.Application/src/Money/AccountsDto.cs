namespace Jalnovo.Application.Money;

/// <summary>The chart of accounts with each account's balance, grouped by type.</summary>
public sealed record AccountsDto(DateOnly AsAt, TrialBalanceDto Trial, IReadOnlyList<AccountGroupDto> Groups);
