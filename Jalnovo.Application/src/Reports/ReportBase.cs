/*
 * Base for reports that supply a Definition and a Run, where Run ends by calling Result. Result
 * turns the tables into a ReportResult that carries the definition's key and title, the period
 * label, a filter description, the context time and any non-null notes. FilterText writes one line
 * for each filter that is both declared in the definition and set in the request. Lines for
 * location, category, supplier, table and role names are fetched from the database. OpenNote is a
 * helper that builds an open-ticket note to pass as a note.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Shared plumbing for register reports: building the result and the few period-wide rules.
/// </summary>
public abstract class ReportBase : IReport
{
    public abstract ReportDefinition Definition { get; }

    public abstract Task<ReportResult> Run(ReportContext context, CancellationToken ct);

    protected async Task<ReportResult> Result(ReportContext c, IReadOnlyList<ReportTable> tables,
        CancellationToken ct, params string?[] notes)
    {
        var def = Definition;

        // Reports whose definition does not use a period get an empty label.
        var period = def.UsesPeriod ? c.Period.Label : "";

        var filters = await FilterText(c, ct);
        // OfType<string> drops null notes, so a caller can pass OpenNote's result straight in when
        // it has nothing to say.
        return new ReportResult(def.Key, def.Title, period, filters, c.Now, tables,
            notes.OfType<string>().ToList());
    }

    /// <summary>
    /// Figures that include a period that is still open move, so the report says how many tickets
    /// are still open. Null when open periods are not included or no ticket is open.
    /// </summary>
    protected static async Task<string?> OpenNote(ReportContext c, CancellationToken ct)
    {
        // IncludeOpen is checked first, so the count query runs only when open periods are
        // included.
        if (!c.IncludeOpen) return null;

        var periods = c.Period.PeriodIds;
        var open = await c.Db.Tickets.AsNoTracking()
            .CountAsync(k => periods.Contains(k.WorkPeriodId) && k.Status == TicketStatus.Open, ct);

        // One ticket reads "Includes 1 open ticket" and four read "Includes 4 open tickets".
        return open == 0 ? null : open == 1 ? "Includes 1 open ticket" : $"Includes {open} open tickets";
    }

    /// <summary>
    /// The view's filter line: every constraint a report is actually showing, named rather than
    /// coded.
    /// </summary>
    private async Task<List<string>> FilterText(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var uses = Definition.Filters;
        var text = new List<string>();
        // A line is added only when the definition lists the filter and its value is set. Words is
        // a delegate, so a name lookup runs only in that case.
        void said(string filter, bool set, Func<string> words)
        {
            if (uses.Contains(filter) && set)
                text.Add(words());
        }

        said(ReportFilterKeys.User, f.UserId != null, () => "User: " + c.UserName(f.UserId));
        said(ReportFilterKeys.Cashier, f.CashierId != null, () => "Cashier: " + c.UserName(f.CashierId));
        said(ReportFilterKeys.Waiter, f.WaiterId != null, () => "Waiter: " + c.UserName(f.WaiterId));
        said(ReportFilterKeys.Requester, f.RequesterId != null, () => "Asked by: " + c.UserName(f.RequesterId));
        said(ReportFilterKeys.Approver, f.ApproverId != null, () => "Approved by: " + c.UserName(f.ApproverId));

        said(ReportFilterKeys.Terminal, f.TerminalId != null, () => "Terminal: " + c.TerminalName(f.TerminalId));

        // These filters need an awaited database lookup, which the synchronous words delegate
        // cannot do. If the id matches no row, the lookup returns null and the line is just the
        // label.
        if (uses.Contains(ReportFilterKeys.Location) && f.LocationId is { } location)
            text.Add("Location: " + await c.Db.StockLocations.AsNoTracking()
                .Where(l => l.Id == location).Select(l => l.Name).FirstOrDefaultAsync(ct));
        if (uses.Contains(ReportFilterKeys.Category) && f.CategoryId is { } category)
            text.Add("Category: " + await c.Db.Categories.AsNoTracking()
                .Where(g => g.Id == category).Select(g => g.Name).FirstOrDefaultAsync(ct));
        if (uses.Contains(ReportFilterKeys.Supplier) && f.SupplierId is { } supplier)
            text.Add("Supplier: " + await c.Db.Suppliers.AsNoTracking()
                .Where(s => s.Id == supplier).Select(s => s.Name).FirstOrDefaultAsync(ct));
        if (uses.Contains(ReportFilterKeys.Table) && f.TableId is { } table)
            text.Add("Table: " + await c.Db.Tables.AsNoTracking()
                .Where(t => t.Id == table).Select(t => t.Name).FirstOrDefaultAsync(ct));
        if (uses.Contains(ReportFilterKeys.Role) && f.RoleId is { } role)
            text.Add("Role: " + await c.Db.Roles.AsNoTracking()
                .Where(r => r.Id == role).Select(r => r.Name).FirstOrDefaultAsync(ct));

        // M-Pesa gets its own spelling; every other payment type prints its enum name.
        said(ReportFilterKeys.PaymentType, f.PaymentType != null,
            () => "Payment: " + (f.PaymentType == PaymentType.Mpesa ? "M-Pesa" : f.PaymentType.ToString()));
        said(ReportFilterKeys.Kind, f.Kind is not null, () => "Kind: " + f.Kind);

        said(ReportFilterKeys.Status, f.Status is not null, () => $"Status: {f.Status}");

        // Either bound may be missing. Only MinAmount 500 gives "Amount: ", the formatted 500,
        // then " to any"; only a maximum starts from "0".
        said(ReportFilterKeys.Amount, f.MinAmount != null || f.MaxAmount != null,
            () => "Amount: "
                + (f.MinAmount is { } lo ? ReportFormat.Money(lo) : "0") + " to "
                + (f.MaxAmount is { } hi ? ReportFormat.Money(hi) : "any"));

        // One line for the set rather than one per flag.
        said(ReportFilterKeys.Attention, f.HasVoids || f.HasReprints || f.HasDiscount,
            () => "Only tickets with " + string.Join(", ",
                new[] { f.HasVoids ? "voids" : null, f.HasReprints ? "reprints" : null,
                    f.HasDiscount ? "a discount" : null }.OfType<string>()));

        // This uses the same "Category: " label as the category-id filter above.
        said(ReportFilterKeys.StockCategory, f.StockCategory is not null, () => $"Category: {f.StockCategory}");

        said(ReportFilterKeys.Action, f.Action is not null, () => "Action: " + f.Action);
        said(ReportFilterKeys.Entity, f.Entity is not null, () => "Entity: " + f.Entity);
        said(ReportFilterKeys.Search, !string.IsNullOrWhiteSpace(f.Search), () => "Search: \"" + f.Search + "\"");

        said(ReportFilterKeys.Reorder, f.OnlyBelowReorder, () => "Only below the reorder level");

        // The lines follow the order of the calls above, not the order of the definition's filter
        // list.
        return text;
    }
}
