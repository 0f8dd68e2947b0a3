using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;

namespace Jalnovo.Domain.Service;

/// <summary>
/// Only built by LockAt, from a lock that is complete and not yet expired.
/// </summary>
public sealed record TicketLock(Guid TerminalId, Guid UserId, Guid SessionId, DateTimeOffset ExpiresAt);

/// <summary>A ticket: what is bought and settled.</summary>
public class Ticket : VersionedEntity, ITrainingData
{
    /// <summary>Whether this was opened in training mode. Everything that hangs off it is carried with it.</summary>
    public bool IsTraining { get; set; }

    public const int MaxCustomerNameLength = 60;
    public const int MaxNoteLength = 1000;

    /// <summary>How long a lock lasts before it lapses.</summary>
    public static readonly TimeSpan LockLifetime = TimeSpan.FromSeconds(90);

    /// <summary>The number the ticket is known by: not the id.</summary>
    public required long Number { get; set; }

    /// <summary>Which table it's on, if any.</summary>
    public Guid? TableId { get; set; }
    public DiningTable Table { get; set; }

    /// <summary>What the customer said the order is for.</summary>
    public string CustomerName { get; set; }

    public string Note { get; set; } = "";

    public List<OrderLine> Lines { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();

    public TicketStatus Status { get; set; } = TicketStatus.Open;

    /// <summary>Who opened it.</summary>
    public required Guid OpenedByUserId { get; set; }

    public required DateTimeOffset OpenedAt { get; set; }
    public required Guid TerminalId { get; set; }
    public required Guid WorkPeriodId { get; set; }

    /// <summary>The last time anything happened on it.</summary>
    public DateTimeOffset LastActivityAt { get; set; }

    /// <summary>Set the first time a bill is printed for the customer.</summary>
    public DateTimeOffset? BillPrintedAt { get; set; }

    // ----- merging -----------------------------------------------------------

    /// <summary>Where everything that was on this ticket has moved: an <see cref="TicketStatus.Merged"/> ticket still
    /// exists, as the record of what it was before it was folded in.</summary>
    public Guid? MergedIntoTicketId { get; set; }

    // ----- what has been printed ---------------------------------------------

    public int BillNumber { get; set; }

    /// <summary>How many rounds of lines have been sent to the kitchens. Zero until the first press of Send.</summary>
    public int PrintRound { get; set; }

    /// <summary>
    /// Kept alongside PrintRound, the count of kitchen rounds sent.
    /// </summary>
    public int BilledRound { get; set; }
    /// <summary>
    /// All four Lock fields are set and cleared together; LockAt ignores a lock missing any of
    /// them.
    /// </summary>
    public Guid? LockTerminalId { get; set; }

    public Guid? LockUserId { get; set; }
    public Guid? LockSessionId { get; set; }
    public DateTimeOffset? LockExpiresAt { get; set; }

    // ----- discount ----------------------------------------------------------

    /// <summary>Null means no discount. Percent, or a fixed amount taken off the total.</summary>
    public DiscountKind? DiscountKind { get; set; }
    public decimal DiscountValue { get; set; }
    public string DiscountReason { get; set; }

    // ----- settlement --------------------------------------------------------

    public DateTimeOffset? SettledAt { get; set; }

    public Guid? SettledByUserId { get; set; }
    public Guid? SettledTerminalId { get; set; }

    public long? ReceiptNumber { get; set; }

    public Guid? SettledShiftId { get; set; }

    /// <summary>What cash rounding adds to or takes off the total. Recorded, rather than recomputed later.</summary>
    public decimal RoundingAmount { get; set; }

    /// <summary>What the customer owes: the total with its rounding.</summary>
    public decimal AmountDue => Total + RoundingAmount;

    /// <summary>Money already paid.</summary>
    public decimal Paid => Payments.Where(p => p.Counts).Sum(p => p.Amount);

    /// <summary>
    /// Negative when more has been paid than is due, for example change not yet recorded.
    /// </summary>
    public decimal Remaining => AmountDue - Paid;

    /// <summary>Records how much would be taken off this ticket to give the rounding the till is set
    /// to use. Recorded, rather than recomputed later: the bill that was given out had the figure that
    /// was on it at that time.</summary>
    public void ApplyRounding(RoundingRule rule)
    {
        // Uses Total as it stands now, so a line or discount changed afterwards leaves the figure
        // stale until this is called again.
        RoundingAmount = CashRounding.Apply(Total, rule).Difference;
    }

    public bool IsOpen => Status == TicketStatus.Open;

    /// <summary>What the customer pays for the lines: every line that still counts, less its discount.</summary>
    public decimal Total => TotalOf(Lines);

    /// <summary>The gross of every line that still counts.</summary>
    public decimal Subtotal => Lines.Where(l => l.Counts).Sum(l => l.Gross);

    /// <summary>What has been taken off the lines that still count.</summary>
    public decimal DiscountTotal => Lines.Where(l => l.Counts).Sum(l => l.Discount);

    /// <summary>What the customer pays for the given lines: only those that still count.</summary>
    public static decimal TotalOf(IEnumerable<OrderLine> lines) => lines.Where(l => l.Counts).Sum(l => l.Payable);

    /// <summary>The lines a ticket discount can fall on: counting, not gifts, and worth something.</summary>
    public IEnumerable<OrderLine> DiscountableLines => Lines.Where(l => l.Counts && !l.IsGift && l.Gross > 0);

    /// <summary>Sets or clears the ticket's discount and shares it out over the lines.</summary>
    public void SetDiscount(DiscountKind? kind, decimal value, string reason)
    {
        if (kind is null)
        {
            DiscountKind = null;
            DiscountValue = 0;
            DiscountReason = null;
        }
        else
        {
            // An Amount discount is limited by the discountable lines only, so gifts and voided
            // lines do not raise the cap.
            var discountableGross = DiscountableLines.Sum(l => l.Gross);
            if (value <= 0) throw new DomainException("The discount must be more than 0.");
            // Percent 100 is allowed and takes the discountable lines to 0.
            if (kind == Service.DiscountKind.Percent && value > 100) throw new DomainException("A discount can be at most 100%.");
            if (kind == Service.DiscountKind.Amount && value > discountableGross)
                throw new DomainException($"The discount can't be more than the total of {discountableGross:#,##0.##}.");

            DiscountKind = kind;
            DiscountValue = value;
            DiscountReason = reason;
        }

        // Runs for a clear too, so every line's old share is wiped.
        SpreadDiscount();
    }

    /// <summary>Shares the ticket's discount out over its lines, in proportion to what each of them is
    /// worth: so that the ticket discount is a part of the <i>receipt</i> and not only of the screen.</summary>
    public void SpreadDiscount()
    {
        foreach (var line in Lines)
        {
            // Every share is reset first so no old discount stays in a gross.
            line.Discount = 0;
            line.Recalculate();
        }

        var lines = DiscountableLines.ToList();
        var grossTotal = lines.Sum(l => l.Gross);

        var discount = DiscountKind switch
        {
            Service.DiscountKind.Percent => MoneyMath.Round(grossTotal * DiscountValue / 100),
            Service.DiscountKind.Amount  => Math.Min(DiscountValue, grossTotal),
            _ => 0
        };

        // An empty list of lines, with a discount of 0, gives empty shares.
        var shares = DiscountSpread.Spread(discount, lines.Select(l => l.Gross).ToList());
        for (var i = 0; i < lines.Count; i++) lines[i].Discount = shares[i];

        // The lines take on their new discounts, which changes their VAT and net.
        foreach (var line in Lines) line.Recalculate();
    }

    // ----- held lines --------------------------------------------------------

    /// <summary>Lines entered but not yet sent to the kitchens.</summary>
    public int NewLineCount => Lines.Count(l => l.Status == OrderLineStatus.New);

    // ----- locking -----------------------------------------------------------

    /// <summary>A ticket's "it's mine" lock, or null if it has none or it has lapsed.</summary>
    public TicketLock LockAt(DateTimeOffset now)
    {
        // An expired lock reads as none, even while its fields are still set.
        return
            LockTerminalId is { } terminal &&
            LockUserId is { } user &&
            LockSessionId is { } session &&
            LockExpiresAt is { } expires && expires > now
                ? new TicketLock(terminal, user, session, expires)
                : null;
    }

    public void TakeLock(Guid terminalId, Guid userId, Guid sessionId, DateTimeOffset now)
    {
        LockTerminalId = terminalId;
        LockUserId     = userId;
        LockSessionId  = sessionId;
        // Taking the lock overwrites any holder; this method checks nothing, so callers check
        // LockAt first.
        LockExpiresAt  = now + LockLifetime;
    }

    public void ClearLock()
    {
        LockTerminalId = null;
        LockUserId     = null;
        LockSessionId  = null;
        LockExpiresAt  = null;
    }

    public void Touch(DateTimeOffset now) => LastActivityAt = now;

    /// <summary>Folds <paramref name="others"/> into this ticket. The lines are moved rather than
    /// copied, and so are the payments. Only open tickets on the same table, without a discount of their own, can be merged in.</summary>
    public void MergeIn(IReadOnlyList<Ticket> others, DateTimeOffset now)
    {
        if (!IsOpen) throw new DomainException($"#{Number} is not open.");

        foreach (var other in others)
        {
            // Every check runs before any line moves, so a bad ticket in the list leaves every
            // ticket unchanged.
            if (other.Id == Id) throw new DomainException("A ticket can't be merged into itself.");
            if (!other.IsOpen) throw new DomainException($"#{other.Number} is not open.");
            if (other.TableId != TableId)
                throw new DomainException("Only tickets on the same table can be merged.");
            if (other.DiscountKind is not null)
                throw new DomainException($"#{other.Number} has its own discount. Remove it first, then merge.");
        }

        foreach (var other in others)
        {
            // ToList takes a copy first, because the loop removes lines from the list it walks
            // through.
            foreach (var line in other.Lines.ToList())
            {
                other.Lines.Remove(line);
                line.TicketId = Id;
                Lines.Add(line);
            }

            foreach (var payment in other.Payments.ToList())
            {
                other.Payments.Remove(payment);
                payment.TicketId = Id;
                Payments.Add(payment);
            }

            // The merged ticket is kept with no lines, as the record of what it was.
            other.Status             = TicketStatus.Merged;
            other.MergedIntoTicketId = Id;
            other.ClearLock();
            other.Touch(now);
        }

        // This ticket's own discount now spreads over the lines that came in as well.
        SpreadDiscount();

        // Notes are read after the move, so each ticket's note is joined in order: this one first,
        // then the others.
        var noteParts = new[] { this }.Concat(others).Select(t => t.Note.Trim()).Where(n => n.Length > 0);
        Note = string.Join(" / ", noteParts);
        // The joined note is cut off at 1000 characters, even partway through a word.
        if (Note.Length > MaxNoteLength) Note = Note[..MaxNoteLength];

        Touch(now);
    }
}
