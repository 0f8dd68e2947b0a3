namespace Jalnovo.Application.Printing;

/// <summary>One tender row as it appears on the receipt.</summary>
public sealed record ReceiptPayment(
    string Type, decimal Amount, decimal? Tendered, decimal? Change,
    string? Reference, string? BroughtBy);
