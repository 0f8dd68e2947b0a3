namespace Jalnovo.Application.Money;

/// <summary>A named amount.</summary>
public sealed record NamedAmount(string Name, decimal Amount);
