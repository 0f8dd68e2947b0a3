/*
 * Lists price changes for a period as up to two tables, chosen by the Kind filter. Menu price-list
 * edits are matched by their own timestamp against the period's start and end. Edits made in the
 * till are joined through the order line to its ticket and matched by the ticket's work period.
 * Both queries apply the optional user filter, and Run passes the tables to ReportBase.Result,
 * which adds the period label and the filter line.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Price changes, row by row rather than as a net. Price lists and ticket lines are two series, so
/// they go down as two tables under one switch rather than being folded into the same list, where a
/// second correction to the same line would read as two changes to one item.
/// </summary>
public sealed class PriceChangesReport : ReportBase
{
    /// <summary>
    /// The filter keys "kind" and "user" declared here limit which filters FilterText in ReportBase
    /// will describe for this report.
    /// </summary>
    public override ReportDefinition Definition { get; } = new(
        "price-changes",
        "Price changes",
        "reports.all",
        new[] { "kind", "user" },
        UsesPeriod: true,
        false,
        new[] { "Menu", "Ticket" });

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var tables = new List<ReportTable>();

        // A null Kind shows both tables, "Menu" or "Ticket" shows one, and any other value adds
        // neither.
        if (f.Kind is null || f.Kind == "Menu")
        {
            // Only menu-kind logs with a price list are read, in the half-open window Start <= At
            // < End, newest first. The item and list names come from subqueries, so a log whose
            // item no longer exists yields a null name.
            var history = await c.Db.PriceChangeLogs.AsNoTracking()
                .Where(h => h.Kind == PriceChangeKind.Menu && h.PriceListId != null
                    && h.At >= c.Period.Start && h.At < c.Period.End
                    && (f.UserId == null || h.ChangedByUserId == f.UserId))
                .OrderByDescending(h => h.At)
                .Select(h => new
                {
                    h.At,
                    h.OldPrice,
                    h.NewPrice,
                    h.ChangedByUserId,
                    h.Source,
                    Item = c.Db.MenuItems.Where(m => m.Id == h.MenuItemId).Select(m => m.Name).FirstOrDefault(),
                    List = c.Db.PriceLists.Where(l => l.Id == h.PriceListId).Select(l => l.Name).FirstOrDefault()
                })
                .ToListAsync(ct);

            // Each row's values are positional and must follow the column order: item, list,
            // previous, new, changed by, how, at.
            tables.Add(new ReportTable("Prices set",
            [
                new("item", "Item"),
                new("list", "List"),
                new("previous", "Previous", ColumnType.Money), new("new", "New", ColumnType.Money),
                new("changedBy", "Changed by"),
                new("how", "How"),
                new("at", "At", ColumnType.DateTime)
            ], [new ReportGroup(null, history
                .Select(m => ReportRow.Of(
                    m.Item ?? "(deleted)",
                    m.List,
                    m.OldPrice,
                    m.NewPrice,
                    c.UserName(m.ChangedByUserId),
                    m.Source == "import" ? "Import" : "Admin site",
                    m.At))
                .ToList())], Footer: ["Each time a price on a list is edited."]));
        }

        if (f.Kind is null || f.Kind == "Ticket")
        {
            // Till edits are matched by the ticket's work period rather than by when the edit
            // happened.
            var ids = c.Period.PeriodIds;
            // Inner joins drop any log whose order line or ticket is not found; the cast to Guid?
            // lets the non-nullable line id match the nullable OrderLineId.
            var lines = await (
                    from h in c.Db.PriceChangeLogs.AsNoTracking()
                    join l in c.Db.OrderLines.AsNoTracking() on h.OrderLineId equals (Guid?)l.Id
                    join k in c.Db.Tickets.AsNoTracking() on l.TicketId equals k.Id
                    where h.Kind == PriceChangeKind.Ticket && ids.Contains(k.WorkPeriodId)
                          && (f.UserId == null || h.ChangedByUserId == f.UserId)
                    select new
                    {
                        h.At,
                        TicketId = k.Id,
                        k.Number,
                        l.Name,
                        l.Quantity,
                        h.OldPrice,
                        h.NewPrice,
                        h.ChangedByUserId,
                        h.ApprovedByUserId
                    })
                .ToListAsync(ct);

            // Rows sort by change ascending, so the largest cuts come first: old 100, new 80, qty
            // 3 gives -60, which sorts ahead of old 10, new 20, qty 1 at +10. A missing price
            // counts as zero.
            tables.Add(new ReportTable("Altered in the till",
            [
                new("ticket", "Ticket", ColumnType.Ticket),
                new("item", "Item"),
                new("old", "Old", ColumnType.Money), new("new", "New", ColumnType.Money),
                new("qty", "Qty", ColumnType.Quantity),
                new("change", "Change", ColumnType.Money),
                new("doneBy", "Done by"),
                new("approvedBy", "Approved by"),
                new("at", "At", ColumnType.DateTime)
            ], [new ReportGroup(null, lines
                .OrderBy(p => change(p.OldPrice, p.NewPrice, p.Quantity))
                .Select(p => new ReportRow([p.Number, p.Name, p.OldPrice, p.NewPrice, p.Quantity,
                    change(p.OldPrice, p.NewPrice, p.Quantity),
                    c.UserName(p.ChangedByUserId), c.UserName(p.ApprovedByUserId), p.At],
                    p.TicketId, false))
                .ToList())], Footer: ["Price lines entered at the register."]));
        }

        // No notes are passed, so the result's note list is empty.
        return await Result(c, tables, ct);
    }

    /// <summary>
    /// The change of a line's price over its quantity; a missing price counts as zero.
    /// </summary>
    internal static decimal change(decimal? oldPrice, decimal? newPrice, decimal quantity)
        => ((newPrice ?? 0) - (oldPrice ?? 0)) * quantity;
}
