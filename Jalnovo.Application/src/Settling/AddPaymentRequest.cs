namespace Jalnovo.Application.Settling;

using Jalnovo.Domain.Service;

/// <summary>
/// A single tender leg in a settlement. A split payment is made of
/// more than one.
/// </summary>
/// <param name="Type">Tender type.</param>
/// <param name="Amount">Money to apply.</param>
/// <param name="Tendered">Money handed in.</param>
/// <param name="MpesaCode">M-PESA confirmation code.</param>
/// <param name="CardReference">Card/POS reference or reader id.</param>
/// <param name="BroughtByUserId">Overrides the ticket's brought-by; null keeps
/// the default.</param>
public sealed record AddPaymentRequest(
    Jalnovo.Domain.Service.PaymentType Type,
    decimal? Amount = null,
    decimal? Tendered = null,
    string? MpesaCode = null,
    string? CardReference = null,
    Guid? BroughtByUserId = null);
