/*
 * Records one price change: its kind, and the ticket, order line, menu item, price list or
 * modifier option it touched. It also holds the old and new prices, who made and approved the
 * change, the terminal, and the time.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Menu;

public class PriceChangeLog : Entity
{
    public PriceChangeKind Kind { get; set; }
    public Guid? TicketId { get; set; }
    public Guid? OrderLineId { get; set; }
    public string? Reason { get; set; }
    public Guid? MenuItemId { get; set; }
    public Guid? PriceListId { get; set; }
    public Guid? ModifierOptionId { get; set; }
    public decimal? OldPrice { get; set; }
    public decimal? NewPrice { get; set; }
    public Guid ChangedByUserId { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public Guid? TerminalId { get; set; }
    public DateTimeOffset At { get; set; }
    public string Source { get; set; } = "admin";
}
