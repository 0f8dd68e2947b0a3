using Jalnovo.Application.Money;

namespace Jalnovo.Application.Day;

/// <summary>VAT split for one rate. Sums to the day's VAT, and the nets to its net.</summary>
public sealed record VatRateDto(string Label, decimal Net, decimal Vat);

/// <summary>One tender's take for the day. Net of refunds and change, so it equals what the till should hold.</summary>
public sealed record PaymentTotalDto(string Type, int Count, decimal Amount);

/// <summary>
/// How long and short each shift was. The headline <see cref="DaySummaryDto.CashDifference"/>
/// hides it: two shifts a fraction of a cent apart cancel and read as balanced, which they
/// aren't. These are the numbers that were actually counted, and one that's way out is a cashier
/// to take aside before the day is closed.
/// </summary>
public sealed record ShiftDifferenceDto(string Cashier, string Terminal, decimal Difference);

/// <summary>
/// Everything on the end-of-day report screen, in one trip.
///
/// Payments, <see cref="CashDifference"/> and <see cref="Rounding"/> all say the same thing three
/// ways, which is the point — each is a check on the others. <c>Payments.Sum = Net + Vat +
/// Rounding</c> is really a statement about the books: the money taken equals what the sales were
/// worth to within a cent.
/// </summary>
public sealed record DaySummaryDto(
    int Tickets, decimal Gross, decimal Discounts,
    decimal Gifts, decimal Voids, decimal Net, decimal Vat,
    IReadOnlyList<VatRateDto> VatRates,
    IReadOnlyList<PaymentTotalDto> Payments, decimal PaymentsTotal, decimal Rounding,
    IReadOnlyList<ShiftDifferenceDto> ShiftDifferences,
    decimal PayOuts,
    // The margin summary runs the same totals with the tills' own purchase prices. Null when
    // the day's lines predate cost tracking and so a number would be a coin toss.
    DailySummaryDto? Profit = null);
