using System.Globalization;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Stock;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// What a manager can take <em>off</em> a ticket: void, gift, discount and price change.
///
/// <para><b>Splitting before a row is touched.</b> A line's quantity is reduced by splitting the
/// affected units off into their own row, so the rest of the line stays as it was.</para>
///
/// Each action re-prices the ticket, writes its own log row, re-prints the bill if it was already
/// printed, and writes an audit record.
/// </summary>
public sealed class TicketActions(IJalnovoDb db, TicketPrints prints, StockSelling stock, IAuditLog audit, TimeProvider clock)
{
    /// <summary>The most a unit price can be.</summary>
    public const decimal MaxUnitPrice = 10_000_000m;

    /// <summary>
    /// What would voiding need, without doing it. Only a line that was sent can be voided - one that
    /// wasn't can simply be taken off.
    /// </summary>
    public static ActionSummary CheckVoid(Ticket ticket, Guid lineId, VoidLineRequest r)
    {
        // Throws NotFoundException when the line is not on this ticket, before any status check
        // runs.
        var line = Line(ticket, lineId);

        // An open line was never sent, so it is refused with a pointer to Remove instead of being
        // voided.
        if (line.Status == OrderLineStatus.New)
        {
            throw new DomainException(line.Name + " isn't printed yet: take it off with Remove instead.", code: "not_voidable");
        }

        // This also refuses a line that no longer counts or has moved past Printed, so the same units
        // cannot be voided twice.
        if (!line.Counts || line.Status != OrderLineStatus.Printed)
        {
            throw new DomainException(line.Name + " was already taken off.", code: "not_voidable");
        }

        // Rejects zero, negative, or more than the line holds. A fraction such as 0.5 of a 2-unit
        // line passes.
        CheckQuantity(line, r.Quantity);

        // A void has to say why.
        var reason = ActionReasons.Text(ActionReasons.Void, r.Reason, r.Note);

        // Rounded to cents, e.g. 3 × 4.335 = 13.005 shows as Money(13.005).
        return new ActionSummary("Void " + Qty(r.Quantity) + " × " + line.Name, Money(line.UnitPrice * r.Quantity), reason, line.Id);
    }

    public async Task Void(Ticket ticket, Guid lineId, VoidLineRequest r, TicketActor actor, CancellationToken ct)
    {
        // The checks run again here, so a request approved earlier is still refused if the ticket
        // has changed since.
        var summary = CheckVoid(ticket, lineId, r);
        var now = clock.GetUtcNow();

        // The quantity being voided is split off into its own row and flagged; the remainder of the
        // line still counts, exactly where it was.
        var target = Line(ticket, lineId);
        // When the whole quantity is voided, Split returns the line itself, and the flags below
        // land on the original row.
        var part = Split(ticket, target, r.Quantity);
        part.Status = OrderLineStatus.Voided;
        part.VoidedAt = now;
        part.VoidedByUserId = actor.UserId;
        // The reason is already the combined text from ActionReasons.Text, so the log, the slip
        // and the audit all carry the same string.
        part.VoidReason = summary.Reason;

        // The whole-bill discount spreads over the lines still chargeable - this one no longer is.
        ticket.SpreadDiscount();
        // The discount is re-spread before anything is logged or printed, so ticket.Total in the
        // audit and the corrected bill already reflect the void.
        ticket.Touch(now);

        // The setting decides only how a void is treated for stock. It never blocks the void.
        var strict = (await SettingsRegistry.Load(db, ct)).Bool("stock.returnOnVoidIfNotServed");

        // Without the strict setting every void counts as poured. With it, only a spilled or broken
        // item, or one the till marks as poured, does.
        var poured = !strict
            || string.Equals(r.Reason?.Trim(), "Spilled or broken", StringComparison.OrdinalIgnoreCase)
            || r.WasPoured == true;

        // This logs the split-off row, not the original line, so Quantity and Amount are only the
        // voided units.
        db.VoidLogs.Add(new VoidLog
        {
            TicketId = ticket.Id,
            OrderLineId = part.Id,
            MenuItemId = part.MenuItemId,
            ItemName = part.Name,
            Quantity = part.Quantity,
            UnitPrice = part.UnitPrice,
            Amount = part.Gross,
            Reason = summary.Reason,
            Note = ActionReasons.Note(r.Note),
            WasPoured = poured,
            RequestedByUserId = actor.UserId,
            ApprovedByUserId = actor.ApprovedById,
            TerminalId = actor.TerminalId,
            At = now,
            ApprovalRequestId = actor.RequestId,
        });

        // The open work period, if there is one, goes with the stock movement.
        var period = await WorkPeriods.Current(db, ct);

        // The poured flag goes to stock, which decides whether the units return to stock. A
        // missing work period passes a null period id.
        await stock.Void(ticket, part, poured, actor.UserId, period?.Id, now, ct);
        // The slip and the corrected bill may both be null. Their ids are recorded as null in the
        // audit.
        var slip = await prints.VoidSlip(ticket, part, actor.TerminalId, summary.Reason, actor.UserName, actor.ApproverName, ct);

        // If the bill had already gone out, a corrected bill replaces it.
        var billed = await prints.CorrectedBillIfBilled(ticket, actor.TerminalId, ct);

        // The first object describes what was taken off. The second describes the outcome, with
        // the ticket total after re-pricing.
        audit.Write(new AuditRecord("order.voided", "Ticket", ticket.Id.ToString(), new
        {
            TicketNumber = ticket.Number,
            Item = part.Name,
            part.Options,
            part.Quantity,
            Amount = part.Gross,
        }, new
        {
            Reason = summary.Reason,
            WasPoured = poured,
            TicketTotal = ticket.Total,
            VoidSlipJobId = slip?.Id,
            CorrectedBillJobId = billed?.Id,
            ApprovalRequestId = actor.RequestId,
        }, actor.ApprovedById, actor.UserId, actor.TerminalId));
    }

    /// <summary>What would giving a line away need, without doing it.</summary>
    public static ActionSummary CheckGift(Ticket ticket, Guid lineId, GiftLineRequest r)
    {
        // Gifting is allowed on any line that still counts and is not already a gift, whether or
        // not it was sent.
        var line = Changeable(ticket, lineId, "gifted");
        CheckQuantity(line, r.Quantity);
        var reason = ActionReasons.Text(ActionReasons.Gift, r.Reason, r.Note);

        return new ActionSummary("Gift " + Qty(r.Quantity) + " × " + line.Name, Money(line.UnitPrice * r.Quantity), reason, line.Id);
    }

    public async Task Gift(Ticket ticket, Guid lineId, GiftLineRequest r, TicketActor actor, CancellationToken ct)
    {
        var summary = CheckGift(ticket, lineId, r);
        var now = clock.GetUtcNow();
        // The line is looked up again, not reused from CheckGift, which returns only a summary.
        var part = Split(ticket, Line(ticket, lineId), r.Quantity);

        // Only the flag changes. The unit price is kept, so the gift's worth below is the real
        // value given away.
        part.IsGift = true;

        // Gifted lines are not chargeable, so the whole-bill discount spreads over less.
        ticket.SpreadDiscount();
        ticket.Touch(now);

        // Worth is unit price × quantity, rounded to cents, e.g. 2 × 3.50 = 7.00, not the line's
        // gross after any discount share.
        var worth = Money(part.UnitPrice * part.Quantity);

        db.GiftLogs.Add(new GiftLog
        {
            TicketId = ticket.Id,
            OrderLineId = part.Id,
            MenuItemId = part.MenuItemId,
            ItemName = part.Name,
            Quantity = part.Quantity,
            UnitPrice = part.UnitPrice,
            Amount = worth,
            Reason = summary.Reason,
            Note = ActionReasons.Note(r.Note),
            RequestedByUserId = actor.UserId,
            ApprovedByUserId = actor.ApprovedById,
            TerminalId = actor.TerminalId,
            At = now,
            ApprovalRequestId = actor.RequestId,
        });

        var billed = await prints.CorrectedBillIfBilled(ticket, actor.TerminalId, ct);

        audit.Write(new AuditRecord("order.gifted", "Ticket", ticket.Id.ToString(), new
        {
            TicketNumber = ticket.Number,
            Item = part.Name,
            part.Options,
            part.Quantity,
            Amount = worth,
        }, new
        {
            Reason = summary.Reason,
            TicketTotal = ticket.Total,
            CorrectedBillJobId = billed?.Id,
            ApprovalRequestId = actor.RequestId,
        }, actor.ApprovedById, actor.UserId, actor.TerminalId));
    }

    /// <summary>
    /// What applying a discount - or taking one off - would do, without doing it. Passing no kind
    /// takes the ticket's discount off, and says so.
    /// </summary>
    public static ActionSummary CheckDiscount(Ticket ticket, DiscountRequest r)
    {
        // A null Kind means remove the discount. The Value sent with it is ignored, and the log
        // records 0.
        if (r.Kind == null)
        {
            if (ticket.DiscountKind == null)
            {
                throw new DomainException("This ticket has no discount.");
            }

            // This reports the amount currently taken off, which is what the customer will pay
            // back.
            return new ActionSummary("Remove discount", ticket.DiscountTotal, null);
        }

        var reason = ActionReasons.Text(ActionReasons.Discount, r.Reason, r.Note);

        // What a discount can come off: the lines it may apply to.
        var chargeable = ticket.DiscountableLines.Sum(l => l.Gross);

        // If every line is voided or gifted there is nothing to discount, so a ticket full of
        // gifts cannot take a discount.
        if (chargeable <= 0m)
        {
            throw new DomainException("There is nothing on this ticket to discount.");
        }

        if (r.Value <= 0m)
        {
            throw new DomainException("The discount must be more than 0.");
        }

        // Exactly 100% is allowed and makes the discountable lines free.
        if (r.Kind == DiscountKind.Percent && r.Value > 100m)
        {
            throw new DomainException("A discount can be at most 100%.");
        }

        // A fixed amount may equal the chargeable total but not exceed it, so the total never goes
        // below zero from a discount.
        if (r.Kind == DiscountKind.Amount && r.Value > chargeable)
        {
            throw new DomainException($"The discount can't be more than the total of {Money(chargeable):#,##0.##}.");
        }

        // This is only a preview. For example, 12.5% of 37.80 is 4.725, which Money rounds for
        // display. The applied amount comes from SetDiscount.
        var amount = r.Kind == DiscountKind.Percent ? Money(chargeable * r.Value / 100m) : r.Value;

        return new ActionSummary(
            r.Kind == DiscountKind.Percent ? "Discount " + r.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "Discount " + amount.ToString("#,##0.##", CultureInfo.InvariantCulture),
            amount,
            reason);
    }

    public async Task Discount(Ticket ticket, DiscountRequest r, TicketActor actor, CancellationToken ct)
    {
        var summary = CheckDiscount(ticket, r);
        var now = clock.GetUtcNow();

        // The old values are captured before SetDiscount overwrites them, for the log and the
        // audit's "was" side.
        var oldKind = ticket.DiscountKind;
        var oldValue = ticket.DiscountValue;
        var oldAmount = ticket.DiscountTotal;

        ticket.SetDiscount(r.Kind, r.Value, summary.Reason);
        ticket.Touch(now);

        // Amount is read after SetDiscount, so it is the ticket's actual discount total, not the
        // preview.
        db.DiscountLogs.Add(new DiscountLog
        {
            TicketId = ticket.Id,
            Kind = r.Kind,
            Value = r.Kind == null ? 0m : r.Value,
            Amount = ticket.DiscountTotal,
            OldKind = oldKind,
            OldValue = oldValue,
            Reason = summary.Reason,
            Note = ActionReasons.Note(r.Note),
            RequestedByUserId = actor.UserId,
            ApprovedByUserId = actor.ApprovedById,
            TerminalId = actor.TerminalId,
            At = now,
            ApprovalRequestId = actor.RequestId,
        });

        var billed = await prints.CorrectedBillIfBilled(ticket, actor.TerminalId, ct);

        audit.Write(new AuditRecord("order.discount", "Ticket", ticket.Id.ToString(), new
        {
            TicketNumber = ticket.Number,
            Was = oldKind?.ToString(),
            WasValue = oldValue,
            WasAmount = oldAmount,
        }, new
        {
            Kind = r.Kind?.ToString(),
            ticket.DiscountValue,
            ticket.DiscountTotal,
            Reason = summary.Reason,
            TicketTotal = ticket.Total,
            CorrectedBillJobId = billed?.Id,
            ApprovalRequestId = actor.RequestId,
        }, actor.ApprovedById, actor.UserId, actor.TerminalId));
    }

    /// <summary>
    /// What changing the price of some of a line's units would do, without doing it.
    /// </summary>
    public static ActionSummary CheckPriceChange(Ticket ticket, Guid lineId, ChangePriceRequest r)
    {
        var line = Changeable(ticket, lineId, "changed");
        CheckQuantity(line, r.Quantity);

        // The price must be from 0 to 10,000,000 inclusive, with no more than two decimals. So
        // 2.50 passes, 2.505 fails, and 0 is allowed.
        if (r.NewUnitPrice < 0m || r.NewUnitPrice > MaxUnitPrice || decimal.Round(r.NewUnitPrice, 2) != r.NewUnitPrice)
        {
            throw new DomainException("Enter a price of 0 or more, to the cent.");
        }

        // An unchanged price is refused so no empty change is logged.
        if (r.NewUnitPrice == line.UnitPrice)
        {
            throw new DomainException($"{line.Name} is already {Money(line.UnitPrice):#,##0.##}.");
        }

        // Unlike the other actions, a price change takes free text rather than a reason from a
        // list, and it is required.
        var reason = ActionReasons.FreeText(r.Reason, required: true);

        return new ActionSummary($"Price {Qty(r.Quantity)} × {line.Name}: {line.UnitPrice:#,##0.##} → {r.NewUnitPrice:#,##0.##}",
            Money(r.NewUnitPrice * r.Quantity), reason, line.Id);
    }

    public async Task ChangePrice(Ticket ticket, Guid lineId, ChangePriceRequest r, TicketActor actor, CancellationToken ct)
    {
        var summary = CheckPriceChange(ticket, lineId, r);
        var now = clock.GetUtcNow();
        var part = Split(ticket, Line(ticket, lineId), r.Quantity);
        // Old is the price immediately before this change. It is not the original, which may
        // differ after earlier changes.
        var old = part.UnitPrice;
        // ??= keeps the very first price across repeated changes, e.g. 5 → 4 → 3 leaves
        // OriginalUnitPrice at 5.
        part.OriginalUnitPrice ??= old;   // keeps the price from before the first change
        part.UnitPrice = r.NewUnitPrice;

        // The whole-bill discount was spread over lines that cost differently now.
        ticket.SpreadDiscount();
        ticket.Touch(now);

        // The change is logged with the old and the new price.
        db.PriceChangeLogs.Add(new PriceChangeLog
        {
            Kind = PriceChangeKind.Ticket,
            Source = "ticket",
            MenuItemId = part.MenuItemId,
            TicketId = ticket.Id,
            OrderLineId = part.Id,
            OldPrice = old,
            NewPrice = r.NewUnitPrice,
            Reason = summary.Reason,
            ChangedByUserId = actor.UserId,
            ApprovedByUserId = actor.ApprovedById,
            TerminalId = actor.TerminalId,
            At = now,
        });

        var billed = await prints.CorrectedBillIfBilled(ticket, actor.TerminalId, ct);

        audit.Write(new AuditRecord("order.price_changed", "Ticket", ticket.Id.ToString(), new
        {
            TicketNumber = ticket.Number,
            Item = part.Name,
            part.Quantity,
            OldPrice = old,
        }, new
        {
            NewPrice = r.NewUnitPrice,
            Reason = summary.Reason,
            TicketTotal = ticket.Total,
            CorrectedBillJobId = billed?.Id,
            ApprovalRequestId = actor.RequestId,
        }, actor.ApprovedById, actor.UserId, actor.TerminalId));
    }

    private static OrderLine Line(Ticket ticket, Guid lineId) =>
        ticket.Lines.FirstOrDefault(l => l.Id == lineId)
        ?? throw new NotFoundException("That line is not on this ticket.");

    /// <summary>What a Gift or a price change is allowed on: a line that still counts and isn't a gift.</summary>
    private static OrderLine Changeable(Ticket ticket, Guid lineId, string what)
    {
        var line = Line(ticket, lineId);

        if (!line.Counts)
        {
            // The code is not_voidable even for gifts and price changes, so clients see one code
            // for "can't act on this line".
            throw new DomainException(line.Name + " was already taken off.", code: "not_voidable");
        }

        if (line.IsGift)
        {
            throw new DomainException(line.Name + " is a gift and can't be " + what + ".", code: "not_voidable");
        }

        return line;
    }

    private static void CheckQuantity(OrderLine line, decimal quantity)
    {
        // The message says "from 1" but the check only rejects values of 0 or less, so fractional
        // quantities below 1 pass.
        if (quantity <= 0m || quantity > line.Quantity)
        {
            throw new DomainException("Choose a quantity from 1 to " + Qty(line.Quantity) + ".");
        }
    }

    /// <summary>
    /// Takes <paramref name="quantity"/> off a line, in its own row. If that's the whole line, there is
    /// nothing to split and the line itself is returned.
    /// </summary>
    private OrderLine Split(Ticket ticket, OrderLine line, decimal quantity)
    {
        // SplitOff returns the same instance when the whole quantity is taken. Only a new row is
        // added.
        var part = line.SplitOff(quantity);

        if (!ReferenceEquals(part, line))
        {
            // The new row is added both to the ticket's lines and to the context. Being in the
            // ticket's collection makes totals see it, and being in the context gets it inserted.
            ticket.Lines.Add(part);
            db.OrderLines.Add(part);
        }

        return part;
    }

    private static decimal Money(decimal amount)
    {
        // Every displayed amount is rounded to 2 decimals here, so previews and logs agree to the
        // cent.
        return MoneyMath.Round(amount, 2);
    }

    private static string Qty(decimal q) => q.ToString("0.##", CultureInfo.InvariantCulture);
}
