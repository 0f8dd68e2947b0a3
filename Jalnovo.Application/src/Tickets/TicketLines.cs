using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>The two pure rules about a ticket's lines — no database, no state.</summary>
public static class TicketLines
{
    /// <summary>
    /// Takes a line to add to a ticket: it tops up an <b>unprinted</b> line already on the ticket (the
    /// same item, the same options, the same price, and the same waiter), otherwise it adds a new line.
    /// A line that has printed is never topped up.
    /// </summary>
    public static (OrderLine Line, bool IsNew) Add(
        Ticket ticket, PricedItem item, decimal quantity, string? note, Guid userId, Guid terminalId, DateTimeOffset now)
    {
        // A zero, negative or over-999 quantity stops here, before any line on the ticket is
        // touched.
        CheckQuantity(quantity);

        // Only an active line counts, so a printed, cancelled or gifted line is never topped up. OptionIds
        // is compared as a string, so the same options in another order make a new line.
        var existing = note == null
            ? ticket.Lines.FirstOrDefault(l => l.Status == OrderLineStatus.New && l.IsChangeable
                && l.MenuItemId == item.MenuItemId
                && l.OptionIds == item.OptionIds
                && l.UnitPrice == item.UnitPrice
                && l.AddedByUserId == userId
                && l.Note == null)
            // A line with its own note is a line of its own: asking for it without mayo is not to be
            // lost among the ones without.
            : null;
        if (existing != null)
        {
            // The sum is checked too: 600 on the line plus 500 more is 1100 and throws, leaving
            // the line at 600.
            CheckQuantity(existing.Quantity + quantity);
            existing.SetQuantity(existing.Quantity + quantity);
            return (existing, false);
        }

        var added = new OrderLine
        {
            TicketId = ticket.Id,
            MenuItemId = item.MenuItemId,
            Name = item.Name,
            ShortName = item.ShortName,
            Options = item.Options,
            OptionIds = item.OptionIds,
            Note = note,
            UnitPrice = item.UnitPrice,
            VatRate = item.VatRate,
            VatExempt = item.VatExempt,
            AddedByUserId = userId,
            AddedTerminalId = terminalId,
            AddedAt = now,
        };
        added.SetQuantity(quantity);
        // The caller is told the line is new so it can also hand it to the database.
        ticket.Lines.Add(added);
        return (added, true);
    }

    /// <summary>
    /// A line's note: trimmed, and <c>null</c> for none. At most 200 characters.
    /// </summary>
    public static string? CleanNote(string? note)
    {
        var text = note?.Trim();
        // The limit is taken after trimming, so padding around a 200-character note is not
        // counted.
        if (text is { Length: > OrderLine.MaxNoteLength })
            throw new DomainException($"A line note can be at most {OrderLine.MaxNoteLength} characters.");
        // A note of only spaces trims to empty and is stored as no note, which lets that line
        // merge again.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>More than 0, and at most <c>999</c> of an item.</summary>
    public const decimal MaxQuantity = 999;

    public static void CheckQuantity(decimal quantity)
    {
        // A decimal quantity is allowed, so 0.5 passes while 0 and 999.5 do not.
        if (quantity <= 0 || quantity > MaxQuantity)
            throw new DomainException($"The quantity must be more than 0 and at most {MaxQuantity}.");
    }
}

/// <summary>
/// One item as read off the <b>current</b> menu: what it costs now, its VAT rate, the options as they
/// are picked now, and the signature they are matched by.
///
/// <para><see cref="VatExempt"/> marks an item that carries a zero rate.</para>
/// </summary>
public sealed record PricedItem(
    Guid MenuItemId, string Name, string? ShortName, decimal UnitPrice, decimal VatRate,
    string? Options, string? OptionIds, bool VatExempt = false);
