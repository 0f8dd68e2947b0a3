namespace Jalnovo.Application.Reports;

using Jalnovo.Domain.Service;

/// <summary>
/// A sold line, enriched for the reports, with the user who added it and the user who opened its ticket.
/// </summary>
public sealed class SaleLine
{
    public Guid LineId { get; init; }

    /// <summary>
    /// The durable line behind this one. Quantity changes update the same line, so this is how a report counts one
    /// sale rather than one at every amendment.
    /// </summary>
    public Guid SaleLineId { get; init; }

    public Guid TicketId { get; init; }

    /// <summary>The ticket's bill number.</summary>
    public long TicketNumber { get; init; }
    public TicketStatus TicketStatus { get; init; }
    public Guid WorkPeriodId { get; init; }

    public Guid? MenuItemId { get; init; }

    public string Options { get; init; }

    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Gross { get; init; }
    public decimal Discount { get; init; }

    /// <summary>
    /// Net is stored separately from Amount; the report totals use Amount.
    /// </summary>
    public decimal Net { get; init; }

    public decimal Vat { get; init; }

    /// <summary>The tax rate on the line, for the tax-on-sales report.</summary>
    public decimal VatRate { get; init; }

    public bool VatExempt { get; init; }

    /// <summary>The cashier who added the line.</summary>
    public Guid AddedByUserId { get; init; }

    /// <summary>The cashier who opened the ticket.</summary>
    public Guid OpenedByUserId { get; init; }

    /// <summary>The terminal the line was added from, for per-terminal sales reports.</summary>
    public Guid AddedTerminalId { get; init; }

    public DateTimeOffset AddedAt { get; init; }

    /// <summary>The print round the line belongs to; null when never printed.</summary>
    public int? PrintRound { get; init; }

    public bool IsGift { get; init; }

    /// <summary>The price before the line's first price change; null for a line whose price was never changed.</summary>
    public decimal? OriginalUnitPrice { get; init; }

    /// <summary>What a gift is worth (quantity × unit price); 0 for any other line.</summary>
    public decimal GiftValue => IsGift ? Quantity * UnitPrice : 0m;

    /// <summary>The charge after discount: what the report totals count.</summary>
    public decimal Amount => Gross - Discount;

    public string Name { get; init; } = "";

    /// <summary>The user the line is credited to: the ticket's opener or the line's adder.</summary>
    public Guid CreditedTo(CreditTo credit) => credit == CreditTo.OpenedBy ? OpenedByUserId : AddedByUserId;
}
