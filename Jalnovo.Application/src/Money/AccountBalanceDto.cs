namespace Jalnovo.Application.Money;

// The balance of one account, for display.
public sealed record AccountBalanceDto(
    string Code, string Name, string Group, decimal Balance);
