using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Db;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Price changes, row by row rather than as a net. Price lists and ticket lines are two series, so
/// they go down as two tables under one switch rather than being folded into the same list, where a
/// second correction to the same line would read as two changes to one item.
/// </summary>
public sealed class PriceChangesReport : ReportBase
{
    /// <summary>
    /// The filter keys given here decide which constraints the filter line can name; the last list
    /// is the choices for kind.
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

        // A null kind shows both tables; any value other than "Menu" or "Ticket" shows neither,
        // and the result has no tables.
        if (f.Kind is null || f.Kind == "Menu")
        {
            var history = await c.Db.ProductListPriceHistory().AsNoTracking()
                .WhereChangedAt(f, c.Period.Start, c.Period.End)
                .WhereUser(f.UserId)
                .OrderByDescending(h => h.ChangedAt)
                .Select(h => new
                {
                    At = h.ChangedAt,
                    h.OldPrice,
                    h.NewPrice,
                    h.ChangedByUserId,
                    h.Source,
                    Item = h.ProductName,
                    List = h.ListName
                })
                .ToListAsync(ct);

            tables.Add(new ReportTable("Prices set", "each time a price on a list is edited",
            [
                new("Item", field: ReportFieldKey.MenuItem),
                new("List", ReportColumnGroup.Identity),
                new("Previous"), new("New"),
                new("Changed by", field: ReportFieldKey.ChangedBy),
                new("How", ReportColumnGroup.Audit),
                new("At")
            ], history
                .Select(m => ReportRow.Of(
                    m.Item ?? "(deleted)",
                    m.List,
                    m.OldPrice,
                    m.NewPrice,
                    c.UserName(m.ChangedByUserId),
                    m.Source == "import" ? "Import" : "Admin site",
                    m.At))
                .ToList(), limit: ReportRunner.AllNumbers));
        }

        if (f.Kind is null || f.Kind == "Ticket")
        {
            var ids = c.Period.PeriodIds;
            var lines = await c.Db.TicketLinePriceHistory().AsNoTracking()
                .Where(h => ids.Contains(h.TicketLine.Ticket.WorkPeriodId))
                .WhereUser(f.UserId)
                .Select(h => new
                {
                    At = h.ChangedAt,
                    Id = h.TicketLineId,
                    Number = h.TicketLine.Ticket.TicketNumber,
                    h.Name,
                    h.TicketLine.Quantity,
                    h.OldPrice,
                    h.NewPrice,
                    h.ChangedByUserId,
                    h.ApprovedByUserId
                })
                .ToListAsync(ct);

            tables.Add(new ReportTable("Altered in the till", "price lines entered at the register",
            [
                new("Ticket", ReportColumnGroup.Identity),
                new("Item", field: ReportFieldKey.MenuItem),
                new("Old"), new("New"),
                new("Qty", ReportColumnGroup.Measure),
                new("Change"),
                new("Done by", field: ReportFieldKey.ChangedBy),
                new("Approved by", field: ReportFieldKey.ApprovedBy),
                new("At")
            ], lines
                .OrderBy(p => change(p.OldPrice, p.NewPrice, p.Quantity))
                .Select(p => new ReportRow([p.Number, p.Name, p.OldPrice, p.NewPrice, p.Quantity,
                    change(p.OldPrice, p.NewPrice, p.Quantity),
                    c.UserName(p.ChangedByUserId), c.UserName(p.ApprovedByUserId), p.At],
                    p.Id, false))
                .ToList(), limit: ReportRunner.AllNumbers));
        }

        return await Result(c, tables, ct);
    }

    /// <summary>
    /// The change of a line's price over its quantity; a missing price counts as zero.
    /// </summary>
    internal static decimal change(decimal? oldPrice, decimal? newPrice, decimal quantity)
        => ((newPrice ?? 0) - (oldPrice ?? 0)) * quantity;
}
