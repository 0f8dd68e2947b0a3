/*
 * Maps the report routes onto ReportService and TicketDetailReport. Both admin groups require
 * authorization and the Analytics licence feature. Run is tagged ReadsOnly. Export, print-to-PDF
 * and ticket PDF all turn the returned file object into a download through Results.File. The POS
 * sales-by-user route attaches neither the admin prefix nor RequiresLicence, only authorization.
 */
using Jalnovo.Api.Platform;
using Jalnovo.Application.Reports;
using Jalnovo.Application.Setup;

namespace Jalnovo.Api.Endpoints;

/// <summary>Reports: run / export / print, the filter options and the ticket detail, behind the
/// licence gate.</summary>
public static class ReportEndpoints
{
    public static void MapReportEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/admin/reports").WithTags("Reports").RequireAuthorization()
            .RequiresLicence(LicensedFeature.Analytics);

        group.MapGet("/", (ReportService r, CancellationToken ct) => r.List(ct));
        group.MapGet("/options", (ReportService r, CancellationToken ct) => r.Options(ct));
        // The {key} segment selects the report, and ReportFilters is bound from the JSON request
        // body.
        group.MapPost("/{key}/run", (string key, ReportFilters filters, ReportService r, CancellationToken ct) =>
            r.Run(key, filters, ct)).ReadsOnly();

        group.MapPost("/{key}/export", async (string key, string? format, ReportFilters filters,
            ReportService r, CancellationToken ct) =>
        {
            // The format comes from the query string and falls back to "xlsx" when absent.
            var file = await r.Export(key, filters, format ?? "xlsx", ct);
            return Results.File(file.Content, file.ContentType, file.FileName);
        });

        // Target: a PDF for the browser's print dialog, or a POS printer.
        group.MapPost("/{key}/print", async (string key, string? target, Guid? printerId, ReportFilters filters,
            ReportService r, CancellationToken ct) =>
        {
            // Only the exact, case-sensitive value "printer" sends output to a POS printer. Any
            // other target, or none at all, falls through to the PDF branch.
            if (target == "printer")
            {
                // The property pattern checks that printerId has a value and unwraps it into id in
                // one step. A missing id gets 400 with a message instead of silently producing a
                // PDF.
                if (printerId is not { } id) return Results.BadRequest(new { error = "Choose a printer." });
                await r.PrintReceipt(key, filters, id, ct);
                return Results.NoContent();
            }

            // The PDF is returned as a file download that the browser can open in its print
            // dialog.
            var file = await r.Pdf(key, filters, ct);
            return Results.File(file.Content, file.ContentType, file.FileName);
        });

        var tickets = app.MapGroup("/api/admin/tickets").WithTags("Reports").RequireAuthorization()
            .RequiresLicence(LicensedFeature.Analytics);
        tickets.MapGet("/{id:guid}", async (Guid id, TicketDetailReport detail, CancellationToken ct) =>
            await detail.Execute(id, ct));
        tickets.MapGet("/{id:guid}/pdf", async (Guid id, TicketDetailReport detail, CancellationToken ct) =>
        {
            var file = await detail.Pdf(id, ct);
            return Results.File(file.Content, file.ContentType, file.FileName);
        });

        // The handler receives only the cancellation token, so what is printed, and on which
        // printer, is decided entirely inside ReportService.
        app.MapPost("/api/pos/reports/sales-by-user/print", async (ReportService r, CancellationToken ct) =>
        {
            await r.PrintSalesByUserHere(ct);
            return Results.NoContent();
        }).WithTags("Reports").RequireAuthorization();
    }
}
