/*
 * Registers the printer admin routes as minimal-API handlers that take their service from
 * dependency injection and pass it the route id, the body and the cancellation token. The work is
 * split across two authorized groups. /api/admin/printers covers printer records, connection
 * checks, test prints and the job queue of each printer. /api/admin/print-jobs acts on a single
 * job. A separate POS route reuses the same TestPrint service outside the admin prefix.
 */
using Jalnovo.Application.Printers;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Api.Endpoints;

public static class PrinterEndpoints
{
    public static void MapPrinterEndpoints(this WebApplication app)
    {
        var printers = app.MapGroup("/api/admin/printers").WithTags("Printers").RequireAuthorization();
        printers.MapGet("/", (ListPrinters list, CancellationToken ct) => list.Execute(ct));
        // Passing null as the id makes SavePrinter handle a new printer, while the PUT route
        // passes the route id of an existing one.
        printers.MapPost("/", (PrinterRequest r, SavePrinter save, CancellationToken ct) => save.Execute(null, r, ct));
        printers.MapPut("/{id:guid}", (Guid id, PrinterRequest r, SavePrinter save, CancellationToken ct) => save.Execute(id, r, ct));
        printers.MapPost("/check", (CheckPrinterRequest r, CheckPrinter check, CancellationToken ct) => check.Execute(r, ct));
        printers.MapPost("/{id:guid}/test", (Guid id, TestPrint test, CancellationToken ct) => test.Execute(id, ct));
        // When the status query is omitted, only failed jobs are listed.
        printers.MapGet("/{id:guid}/jobs", (Guid id, PrintJobStatus? status, ListPrinterJobs list, CancellationToken ct) => list.Execute(id, status ?? PrintJobStatus.Failed, ct));
        // The retry count is wrapped in an anonymous object, so the client receives a JSON body of
        // the form {"count": n}.
        printers.MapPost("/{id:guid}/jobs/retry-all", async (Guid id, PrintJobActions actions, CancellationToken ct) => new { count = await actions.RetryAll(id, ct) });

        // Per-job action endpoints for the printer-job queue.
        var jobs = app.MapGroup("/api/admin/print-jobs").WithTags("Printers").RequireAuthorization();
        // Each single-job action replies 204 No Content, with no body.
        jobs.MapPost("/{id:guid}/retry", async (Guid id, PrintJobActions actions, CancellationToken ct) => { await actions.Retry(id, ct); return Results.NoContent(); });
        jobs.MapPost("/{id:guid}/redirect", async (Guid id, RedirectRequest r, PrintJobActions actions, CancellationToken ct) => { await actions.Redirect(id, r, ct); return Results.NoContent(); });
        jobs.MapPost("/{id:guid}/discard", async (Guid id, DiscardRequest r, PrintJobActions actions, CancellationToken ct) => { await actions.Discard(id, r, ct); return Results.NoContent(); });

        // POS user-facing test print.
        app.MapPost("/api/printers/{id:guid}/test", (Guid id, TestPrint test, CancellationToken ct) => test.Execute(id, ct))
            .WithTags("Printers").RequireAuthorization();
    }
}
