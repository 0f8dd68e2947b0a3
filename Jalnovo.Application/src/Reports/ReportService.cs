using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Money;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>
/// The report catalogue. Every run is permission-guarded, and everything a report
/// needs for its footer and its file names comes from the one context a filter builds.
/// </summary>
public sealed class ReportService(
    IJalnovoDb db,
    ICurrentSession session,
    IPermissionService permissions,
    TimeProvider clock,
    IEnumerable<IReport> reports,
    PrintQueue queue)
{
    /// <summary>
    /// The named order the list is shown in. A report whose key is not listed here
    /// still appears, after the listed ones.
    /// </summary>
    public static readonly string[] Order =
    [
        "sales-by-user",
        "sales-by-item",
        "payments",
        "voids",
        "price-changes",
        "stock-on-hand",
        "stock-variance",
        "purchases",
        "daily-summary",
        "vat",
        "tickets",
        "users",
        "audit",
        "supplier-statement",
        "payables-aging",
    ];

    private IEnumerable<IReport> Ordered =>
        reports.OrderBy(r =>
        {
            // Keys missing from Order get int.MaxValue, so they sort after every listed key;
            // OrderBy is stable, so unlisted reports keep their registration order among
            // themselves.
            var index = System.Array.IndexOf(Order, r.Definition.Key);
            return index < 0 ? int.MaxValue : index;
        });

    /// <summary>
    /// The reports this user can open, in a fixed order. A denied report is left out
    /// of the list.
    /// </summary>
    public async Task<IReadOnlyList<ReportDefinition>> List(CancellationToken ct)
    {
        var user = session.RequireUser();
        var result = new List<ReportDefinition>();
        foreach (var report in Ordered)
        {
            // Only an explicit Allow counts; any other permission value drops the report from the
            // list rather than failing the whole call.
            if (await permissions.Check(user, report.Definition.Permission, ct) == PermissionValue.Allowed)
                result.Add(report.Definition);
        }
        return result;
    }

    /// <summary>
    /// The most recent work periods, newest first. A period without a stored business
    /// date takes the business date of its opening time.
    /// </summary>
    public async Task<IReadOnlyList<WorkPeriodOption>> Periods(CancellationToken ct)
    {
        // Periods is guarded by the general report permission, and Options inherits that guard by
        // calling it first.
        await RequireAny(ct);
        var zone = await BusinessDates.Zone(db, ct);
        var rows = await db.WorkPeriods.AsNoTracking()
            .OrderByDescending(p => p.OpenedAt)
            .Take(120)
            .Select(p => new { p.Id, p.BusinessDate, p.OpenedAt, p.ClosedAt, p.IsOpen })
            .ToListAsync(ct);
        // The fallback business date is derived from OpenedAt in the business zone, so a period
        // opened just after midnight UTC may belong to the previous local day.
        return rows.Select(p => new WorkPeriodOption(
            p.Id, p.BusinessDate ?? BusinessDates.Of(p.OpenedAt, zone), p.OpenedAt, p.ClosedAt, p.IsOpen))
            .ToList();
    }

    /// <summary>
    /// The form options: work periods, users, terminals, locations, categories,
    /// suppliers, tables, roles, finalised stock counts, stock items and active printers.
    /// </summary>
    public async Task<ReportOptions> Options(CancellationToken ct)
    {
        var periods = await Periods(ct);
        var zone = await BusinessDates.Zone(db, ct);
        var users = await db.Users.AsNoTracking()
            .OrderBy(u => u.Name)
            .Select(u => new ReportOption(u.Id.ToString(), u.Name, u.Role != null ? u.Role.Name : null))
            .ToListAsync(ct);
        var terminals = await db.Terminals.AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new ReportOption(t.Id.ToString(), t.Name))
            .ToListAsync(ct);
        var locations = await db.StockLocations.AsNoTracking()
            .OrderBy(l => l.Name)
            .Select(l => new ReportOption(l.Id.ToString(), l.Name))
            .ToListAsync(ct);
        var categories = await db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new ReportOption(c.Id.ToString(), c.Name))
            .ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking()
            .OrderBy(s => s.Name)
            .Select(s => new ReportOption(s.Id.ToString(), s.Name))
            .ToListAsync(ct);
        var tables = await db.Tables.AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new ReportOption(t.Id.ToString(), t.Name))
            .ToListAsync(ct);
        var roles = await db.Roles.AsNoTracking()
            .OrderBy(r => r.Name)
            .Select(r => new ReportOption(r.Id.ToString(), r.Name))
            .ToListAsync(ct);
        // Counts store a location id, so names are looked up from the already loaded locations
        // instead of a join.
        var stockLocationNames = locations.ToDictionary(l => l.Id, l => l.Name);
        // COUNTS: There are few counts, so the options carry them rather than a second round trip.
        var counts = await db.StockCounts.AsNoTracking()
            .Where(k => k.Status == StockCountStatus.Approved && !k.IsOpening)
            .OrderByDescending(k => k.AsAt)
            .Take(50)
            .Select(k => new { k.Id, k.AsAt, k.LocationId })
            .ToListAsync(ct);
        var countOptions = counts
            .Select(k => new ReportOption(
                k.Id.ToString(),
                $"{TimeZoneInfo.ConvertTime(k.AsAt, zone):d MMM yyyy HH:mm} · {stockLocationNames.GetValueOrDefault(k.LocationId.ToString(), "?")}"))
            .ToList();
        var items = await db.StockItems.AsNoTracking()
            .OrderBy(i => i.Name)
            .Select(i => new ReportOption(i.Id.ToString(), i.Name))
            .ToListAsync(ct);
        // Inactive printers are hidden here to match the active check in PrintReceipt.
        var printers = await db.Printers.AsNoTracking()
            .Where(p => p.Active)
            .OrderBy(p => p.Name)
            .Select(p => new ReportOption(p.Id.ToString(), p.Name))
            .ToListAsync(ct);
        return new ReportOptions(periods, users, terminals, locations, categories, suppliers, tables, roles, countOptions, items, printers);
    }

    /// <summary>
    /// Generate one report onto the screen. The caller must hold the report's permission.
    /// </summary>
    public async Task<ReportResult> Run(string key, ReportFilters filters, CancellationToken ct)
    {
        var (result, _) = await RunWith(key, filters, ct);
        return result;
    }

    private async Task<(ReportResult Result, ReportContext Context)> RunWith(
        string key, ReportFilters filters, CancellationToken ct)
    {
        var report = await Require(key, ct);
        var context = await ReportContext.Create(db, filters, clock, ct);
        var result = await report.Run(context, ct);
        return (result, context);
    }

    /// <summary>
    /// The same rows, as a spreadsheet or comma separated values. The file name carries
    /// the report key and the run time on the business clock.
    /// </summary>
    public async Task<ReportFile> Export(
        string key, ReportFilters filters, string format, CancellationToken ct)
    {
        // The format is checked before the report runs, so an unsupported format costs no query
        // and no permission check on the report.
        if (format.ToLowerInvariant() is not ("xlsx" or "csv"))
            throw new DomainException("Choose xlsx or csv.", "format");
        var (result, context) = await RunWith(key, filters, ct);
        // The stamp uses the business clock, so a run at 23:30 UTC in a zone two hours ahead is
        // named for 01:30 the next day, e.g. "vat-20250102-0130".
        var stamp = $"{key}-{context.Local(result.RunAt):yyyyMMdd-HHmm}";
        // This default arm is unreachable after the check above but keeps the switch exhaustive.
        return format.ToLowerInvariant() switch
        {
            "xlsx" => new ReportFile(
                ReportExcel.Build(result, context.Zone),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                stamp + ".xlsx"),
            "csv" => new ReportFile(
                ReportCsv.Build(result, context.Zone),
                "text/csv; charset=utf-8",
                stamp + ".csv"),
            _ => throw new DomainException("Choose xlsx or csv.", "format"),
        };
    }

    /// <summary>
    /// The same report, shaped for the chosen printer's columns. Refuses a report that
    /// is marked A4-only.
    /// </summary>
    public async Task PrintReceipt(
        string key, ReportFilters filters, Guid printerId, CancellationToken ct)
    {
        var report = await Require(key, ct);
        // The receipt flag is checked before the printer lookup, so an A4-only report is refused
        // even when the printer id is bad.
        if (!report.Definition.Receipt)
            throw new DomainException(
                "This report prints on A4 only.", "no_receipt");
        // An inactive printer is treated the same as an unknown id, so a switched-off printer
        // cannot receive jobs.
        var printer = await db.Printers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == printerId && p.Active, ct)
            ?? throw new DomainException("Choose a printer that is switched on.");
        var context = await ReportContext.Create(db, filters, clock, ct);
        var result = await report.Run(context, ct);
        var slip = ReportSlip.Build(
            result, context.Business, context.Zone, printer.Columns, printer.CutAfterSlip);
        // Enqueue only stages the job; nothing reaches the printer until SaveChangesAsync below
        // persists it.
        queue.Enqueue(printer, PrintJobKind.Report, slip, label: result.Title);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Print the sales-by-user slip on the caller's own terminal receipt printer. The
    /// report runs with empty filters.
    /// </summary>
    public async Task PrintSalesByUserHere(CancellationToken ct)
    {
        // A user without a terminal is refused with a forbidden error, not a validation error,
        // because the slip has no printer to go to.
        var terminalId = session.RequireUser().TerminalId
            ?? throw new ForbiddenException(
                "This slip prints on a terminal.", "terminal_required");
        var report = await Require("sales-by-user", ct);
        var terminal = await db.Terminals.AsNoTracking()
            .Include(t => t.ReceiptPrinter)
            .FirstAsync(t => t.Id == terminalId, ct);
        var printer = terminal.ReceiptPrinter;
        if (printer is null || !printer.Active)
            throw new DomainException(
                "This terminal has no receipt printer. Set one in the admin site under Terminals and printers.");
        // Empty filters leave every choice to ReportContext's defaults for this slip.
        var context = await ReportContext.Create(db, new(), clock, ct);
        var result = await report.Run(context, ct);
        var slip = ReportSlip.Build(
            result, context.Business, context.Zone, printer.Columns, printer.CutAfterSlip);
        queue.Enqueue(printer, PrintJobKind.Report, slip, label: result.Title);
        await db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// The same report, generated as an A4 PDF.
    /// </summary>
    public async Task<ReportFile> Pdf(string key, ReportFilters filters, CancellationToken ct)
    {
        var (result, context) = await RunWith(key, filters, ct);
        var pdf = ReportPdf.Build(result, context.Business, context.Zone);
        // The file name stamps RunAt as stored, not converted through context.Local as Export
        // does, so the PDF and spreadsheet names for one run can differ by the zone offset.
        return new ReportFile(pdf, "application/pdf", $"{key}-{result.RunAt:yyyyMMdd-HHmm}.pdf");
    }
    private async Task<IReport> Require(string key, CancellationToken ct)
    {
        // Lookup is by exact, case-sensitive key; the first registered report with a key wins if
        // two share one.
        var report = reports.FirstOrDefault(r => r.Definition.Key == key)
            ?? throw new NotFoundException("Report not found.");
        var user = session.RequireUser();
        // Any result other than Allow is denied, and the exception names the report's own
        // permission.
        if (await permissions.Check(user, report.Definition.Permission, ct) != PermissionValue.Allowed)
            throw new PermissionDeniedException(report.Definition.Permission);
        return report;
    }

    /// <summary>
    /// Opening the form needs either the permission for all reports or the permission
    /// to manage permissions.
    /// </summary>
    private async Task RequireAny(CancellationToken ct)
    {
        var user = session.RequireUser();
        var allowed =
            await permissions.Check(user, "reports.all", ct) == PermissionValue.Allowed
            || await permissions.Check(user, "permissions.manage", ct) == PermissionValue.Allowed;
        // The denial always names reports.all, even though permissions.manage would also have been
        // accepted.
        if (!allowed)
            throw new PermissionDeniedException("reports.all");
    }

}
