namespace Jalnovo.Application.Money;

/// <summary>Accounts grouped by type.</summary>
public sealed record AccountGroupDto(string Name, IReadOnlyList<AccountBalanceDto> Accounts, decimal Total);
