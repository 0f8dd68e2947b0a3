using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;

namespace Jalnovo.Domain.Service;

/// <summary>
/// Cancelled is for lines taken off before service; a void is recorded separately through VoidedAt.
/// </summary>
public enum OrderLineStatus
{
    /// <summary>Freshly added, not sent to the kitchen yet.</summary>
    New,
    /// <summary>Already printed to a kitchen.</summary>
    Printed,
    /// <summary>The waiter has brought it out: the meal or the drink.</summary>
    Served,
    /// <summary>Cancelled before it was served.</summary>
    Cancelled,
    /// <summary>Taken off after it was sent, through a void.</summary>
    Voided
}

/// <summary>A line on a ticket. A <b>split</b> moves a slice of a line onto a <i>new</i> line, and
/// <see cref="SplitFromLineId"/> points back at the one it came from.</summary>
public partial class OrderLine : Entity, ITrainingData
{
    /// <summary>Whether this belongs to a ticket in training rather than real service.</summary>
    public bool IsTraining { get; set; }

    public const int MaxNoteLength = 200;

    public required Guid TicketId { get; set; }
    public Guid? MenuItemId { get; set; }

    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";

    /// <summary>The options chosen for the item.</summary>
    public string Options { get; set; }
    /// <summary>
    /// The ids of the chosen options; Options holds the readable text.
    /// </summary>
    public string OptionIds { get; set; } = "";

    /// <summary>A note from the customer's request.</summary>
    public string Note { get; set; }

    public OrderLineStatus Status { get; set; }

    /// <summary>Which print round this was first sent out in.</summary>
    public int? PrintRound { get; set; }

    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal VatRate { get; set; }
    public bool VatExempt { get; set; }

    /// <summary>What the line costs at the price used. Quantity can change afterwards via +/- so
    /// <see cref="Gross"/> is a running total.</summary>
    public decimal Gross { get; set; }

    public decimal Net { get; set; }
    public decimal Vat { get; set; }

    // ----- gifts -------------------------------------------------------------

    /// <summary>Kept on the line rather than replacing <see cref="UnitPrice"/>, because the line still
    /// has to explain itself on the screen and on the receipt afterwards.</summary>
    public bool IsGift { get; set; }
    /// <summary>
    /// The price before the line's first price change, kept so the line can still show what it was.
    /// </summary>
    public decimal? OriginalUnitPrice { get; set; }

    /// <summary>This line's share of the ticket's discount. Comes off what the customer pays.</summary>
    public decimal Discount { get; set; }

    // ----- split -------------------------------------------------------------

    /// <summary>The line this one was taken off, if it has been split. Null for an original line.</summary>
    public Guid? SplitFromLineId { get; set; }

    public Guid? DispensePrinterId { get; set; }

    public Guid AddedByUserId { get; set; }
    public Guid AddedTerminalId { get; set; }
    public DateTimeOffset AddedAt { get; set; }
    public DateTimeOffset? PrintedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public Guid? CancelledByUserId { get; set; }

    // ----- voids -------------------------------------------------------------

    public DateTimeOffset? VoidedAt { get; set; }
    /// <summary>
    /// A line counts as voided through IsVoided, which Counts reads.
    /// </summary>
    public Guid? VoidedByUserId { get; set; }
    public string VoidReason { get; set; }
    public bool IsVoided => VoidedAt != null;

    // ----

    /// <summary>The one to hand back when the same sale is looked up from any of its parts. An original
    /// line is its own sale; a split line is found through the line it was taken off.</summary>
    public Guid SaleLineId => SplitFromLineId ?? Id;

    /// <summary>Whether this still counts as part of the ticket: neither cancelled nor voided.</summary>
    public bool Counts => Status != OrderLineStatus.Cancelled && !IsVoided;

    /// <summary>What the customer pays for this line: <c>(GROSS - DISCOUNT)</c>.</summary>
    public decimal Payable => Gross - Discount;

    /// <summary>Whether the quantity buttons can act on this line: it must count and not be a gift.</summary>
    public bool IsChangeable => Counts && !IsGift;

    /// <summary>Sets the quantity, recalculating the line the same way any other change does.</summary>
    public void SetQuantity(decimal quantity)
    {
        Quantity = quantity;
        Recalculate();
    }

    /// <summary>Recalculates the line from its price and quantity.
    /// Done again whenever anything changes, so the numbers shown are the numbers that would be taken.</summary>
    public void Recalculate()
    {
        // A gift is worth 0 whatever its price and quantity, so it takes no discount and no VAT.
        Gross = IsGift ? 0 : MoneyMath.Round(UnitPrice * Quantity);

        // The discount is held against the gross, so a line can't end up being less than nothing.
        if (Discount > Gross) Discount = Gross;

        var payable = Gross - Discount;
        // VAT is taken out of the price inside, not added on: payable already includes it.
        var vat = VatExempt ? 0 : VatCalculator.VatIncluded(payable, VatRate);
        Vat = vat;
        Net = payable - vat;
    }

    /// <summary>Takes a part of this line off it, into a new line, for a ticket of its own.
    /// Taking the whole quantity hands back this line itself.</summary>
    public OrderLine SplitOff(decimal quantity)
    {
        // The message says "from 1", but any fraction above 0 is accepted.
        if (quantity <= 0 || quantity > Quantity)
            throw new DomainException($"Choose from 1 to {Quantity:0.##}.");

        // Splitting the whole line hands back this same object: no new line, and SplitFromLineId
        // is left unchanged.
        if (quantity == Quantity)
        {
            return this;
        }

        // Discount is not copied, so the new line starts at 0; the caller spreads the discount
        // again.
        var taken = new OrderLine
        {
            TicketId        = TicketId,
            MenuItemId      = MenuItemId,
            Name            = Name,
            ShortName       = ShortName,
            Options         = Options,
            OptionIds       = OptionIds,
            Note            = Note,
            Status          = Status,
            PrintRound      = PrintRound,

            UnitPrice       = UnitPrice,
            VatRate         = VatRate,
            VatExempt       = VatExempt,
            IsGift          = IsGift,
            OriginalUnitPrice = OriginalUnitPrice,

            AddedByUserId   = AddedByUserId,
            AddedTerminalId = AddedTerminalId,
            AddedAt         = AddedAt,
            PrintedAt       = PrintedAt,
            DispensePrinterId = DispensePrinterId,

            SplitFromLineId = SaleLineId,
        };
        // Both lines are recalculated from unit price, so 3 at 10 split 1 gives grosses of 10 and
        // 20.
        taken.SetQuantity(quantity);
        SetQuantity(Quantity - quantity);

        return taken;
    }
}
