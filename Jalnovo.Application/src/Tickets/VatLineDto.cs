namespace Jalnovo.Application.Tickets;

/// <summary>
/// One VAT bucket: its label and amount.
/// </summary>
public sealed record VatLineDto(string Label, decimal Amount);
