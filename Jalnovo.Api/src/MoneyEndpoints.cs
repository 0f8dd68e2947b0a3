/*
 * Maps the money HTTP API onto three authorized route groups plus one standalone route. Each
 * handler binds query, route or body values and injected services, then delegates to CashBook,
 * CashBookPrint, MoneyActions, MoneyAttachments, ExpenseCategories, Accounts or AwaitingApproval.
 * The handlers hold no state of their own; apart from default dates, file wrapping and 404
 * mapping, service results are sent back as they are.
 */
using Microsoft.AspNetCore.Routing;
using Jalnovo.Application.Money;

namespace Jalnovo.Api.Endpoints;

public static class MoneyEndpoints
{
    public static void MapMoneyEndpoints(this WebApplication app)
    {
        var money = app.MapGroup("/api/admin/cashbook").WithTags("Money").RequireAuthorization();
        // When date is omitted, the day comes from BusinessDates.Today, which is given the
        // database and clock, so db and clock are injected only for that fallback; a missing all
        // flag means false.
        money.MapGet("/", async (DateOnly? date, bool? all, CashBook cashBook,
                TimeProvider clock, Jalnovo.Application.Abstractions.IJalnovoDb db, CancellationToken ct) =>
            await cashBook.Day(date ?? await BusinessDates.Today(db, clock, ct), all ?? false, ct));

        money.MapGet("/entries/{id:guid}", (Guid id, CashBook cashBook, CancellationToken ct) => cashBook.Entry(id, ct));

        // Here date is non-nullable, so a request without it fails parameter binding instead of
        // defaulting to today.
        money.MapGet("/export.csv", async (DateOnly date, bool? all, CashBook cashBook, CancellationToken ct) =>
        {
            var csv = await cashBook.Csv(date, all ?? false, ct);
            // The UTF-8 preamble bytes go in front of the CSV text so readers can tell the
            // encoding, and the download name embeds the date as yyyy-MM-dd.
            return Results.File(System.Text.Encoding.UTF8.GetPreamble()
                .Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray(),
                "text/csv; charset=utf-8", $"cashbook-{date:yyyy-MM-dd}.csv");
        });

        money.MapGet("/summary.pdf", async (DateOnly date, CashBookPrint print, CancellationToken ct) =>
            Results.File(await print.Pdf(date, ct), "application/pdf", $"summary-{date:yyyy-MM-dd}.pdf"));

        money.MapPost("/summary/print", async (DateOnly date, PrintSummaryRequest r,
            CashBookPrint print, CancellationToken ct) =>
        {
            await print.PrintReceipt(date, r, ct);
            return Results.NoContent();
        });

        var moneyWrite = app.MapGroup("/api/admin/money").WithTags("Money").RequireAuthorization();
        moneyWrite.MapPost("/expenses", (ExpenseRequest r, MoneyActions m, CancellationToken ct) => m.AddExpense(r, ct));
        moneyWrite.MapPost("/supplier-payments", (SupplierPaymentRequest r, MoneyActions m, CancellationToken ct) => m.PaySupplier(r, ct));
        moneyWrite.MapPost("/moves", (MoveMoneyRequest r, MoneyActions m, CancellationToken ct) => m.MoveMoney(r, ct));
        moneyWrite.MapPost("/owner", (OwnerMoneyRequest r, MoneyActions m, CancellationToken ct) => m.OwnerMoney(r, ct));
        moneyWrite.MapPost("/other-income", (OtherIncomeRequest r, MoneyActions m, CancellationToken ct) => m.OtherIncome(r, ct));
        // The flag is wrapped in an object so the JSON body is an object with a locked property
        // rather than a bare boolean.
        moneyWrite.MapGet("/opening-balances", async (MoneyActions m, CancellationToken ct) => new { locked = await m.OpeningLocked(ct) });
        moneyWrite.MapPost("/opening-balances", (OpeningBalancesRequest r, MoneyActions m, CancellationToken ct) => m.OpeningBalances(r, ct));
        moneyWrite.MapPost("/{id:guid}/approve", (Guid id, MoneyActions m, CancellationToken ct) => m.Approve(id, ct));
        moneyWrite.MapPost("/{id:guid}/reject", (Guid id, RejectMoneyRequest r, MoneyActions m, CancellationToken ct) => m.Reject(id, r, ct));
        moneyWrite.MapPost("/{id:guid}/reverse", (Guid id, ReverseMoneyRequest r, MoneyActions m, CancellationToken ct) => m.Reverse(id, r, ct));
        moneyWrite.MapPost("/attachments", async (IFormFile file, MoneyAttachments attachments, CancellationToken ct) =>
        {
            // The stream is disposed when the handler returns, so Upload must finish reading it
            // before its task completes.
            await using var stream = file.OpenReadStream();
            return await attachments.Upload(new FileUpload(file.FileName, file.ContentType, file.Length, stream), ct);
        }).DisableAntiforgery();
        moneyWrite.MapGet("/{id:guid}/attachment", async (Guid id, MoneyAttachments attachments, CancellationToken ct) =>
        {
            // A null result from Open fails the tuple pattern and becomes 404; otherwise the
            // stream is handed to the file result rather than disposed here.
            if (await attachments.Open(id, ct) is not (var stream, var type, var name))
                return Results.NotFound();
            return Results.File(stream, type, name);
        });

        moneyWrite.MapGet("/categories", (ExpenseCategories c, CancellationToken ct) => c.List(ct));
        // POST passes a null id and PUT passes the route id, so one Save method serves both.
        moneyWrite.MapPost("/categories", (SaveCategoryRequest r, ExpenseCategories c, CancellationToken ct) => c.Save(null, r, ct));
        moneyWrite.MapPut("/categories/{id:guid}", (Guid id, SaveCategoryRequest r, ExpenseCategories c, CancellationToken ct) => c.Save(id, r, ct));
        moneyWrite.MapDelete("/categories/{id:guid}", (Guid id, ExpenseCategories c, CancellationToken ct) => c.Delete(id, ct));

        var accounts = app.MapGroup("/api/admin/accounts").WithTags("Money").RequireAuthorization();
        // As with the cash book day, a missing date falls back to BusinessDates.Today.
        accounts.MapGet("/", async (DateOnly? date, Accounts a, TimeProvider clock, Jalnovo.Application.Abstractions.IJalnovoDb db, CancellationToken ct) =>
            await a.Balances(date ?? await BusinessDates.Today(db, clock, ct), ct));
        // The account code is a free string segment, while from and to are required query values.
        accounts.MapGet("/{code}/ledger", (string code, DateOnly from, DateOnly to, Accounts a, CancellationToken ct) =>
            a.Ledger(code, from, to, ct));

        // Stock approval queue.
        app.MapGet("/api/admin/awaiting",
                (Jalnovo.Application.Stock.AwaitingApproval awaiting, CancellationToken ct) => awaiting.Execute(ct))
            .WithTags("Money").RequireAuthorization();
    }
}
