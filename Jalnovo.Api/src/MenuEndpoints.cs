using System.Text;
using Jalnovo.Api.Platform;
using Jalnovo.Application.Common;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using JsonDefaults = Jalnovo.Application.Common.Json;

namespace Jalnovo.Api.Endpoints;

/// <summary>
/// The menu — management CRUD, optional prices, and import (preview + apply). Manage is
/// gated `RequiresLicence(Menu)`; the POS read model is mapped outside that gate.
/// </summary>
public static class MenuEndpoints
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, and the check in Read is inclusive at this value.
    /// </summary>
    private const long MaxImportBytes = 5 * 1024 * 1024;  // 5 MB cap per spec §7.4

    public static void MapMenuEndpoints(this WebApplication app)
    {
        // Every route under this group requires an authenticated user and the Menu licence.
        var menu = app.MapGroup("/api/admin/menu").WithTags("Menu")
            .RequireAuthorization().RequiresLicence(LicensedFeature.Menu);

        menu.MapGet("/", (GetAdminMenu get, CancellationToken ct) => get.Execute(ct));

        // Audit trail of price changes.
        menu.MapGet("/price-log", (Guid? itemId, int? take, GetPriceLog log, CancellationToken ct) =>
            log.Execute(itemId, take ?? 100, ct));

        menu.MapPost("/categories", (CategoryRequest r, SaveCategory save, CancellationToken ct) => save.Execute(null, r, ct));
        menu.MapPut("/categories/{id:guid}", (Guid id, CategoryRequest r, SaveCategory save, CancellationToken ct) => save.Execute(id, r, ct));
        // Reorder returns 204 with no body, and deactivate returns the number of rows it touched.
        menu.MapPost("/categories/reorder", async (ReorderRequest r, ReorderCategories reorder, CancellationToken ct) =>
        { await reorder.Execute(r, ct); return Results.NoContent(); });
        // Soft deactivation that cascades to categories + items.
        menu.MapPost("/categories/{id:guid}/deactivate", async (Guid id, DeactivateCategoryRequest r, DeactivateCategory deactivate, CancellationToken ct) =>
        { var n = await deactivate.Execute(id, r, ct); return new { affected = n }; });

        menu.MapPost("/items", (ItemRequest r, SaveItem save, CancellationToken ct) => save.Execute(null, r, ct));
        menu.MapPut("/items/{id:guid}", (Guid id, ItemRequest r, SaveItem save, CancellationToken ct) => save.Execute(id, r, ct));
        menu.MapPost("/items/{id:guid}/image", async (Guid id, IFormFile file, ItemImages images, CancellationToken ct) =>
        {
            // The stream is disposed once the upload call completes, so ItemImages must finish
            // reading it before returning.
            await using var stream = file.OpenReadStream();
            return await images.Upload(id, new ItemImageUpload(file.FileName, file.ContentType, file.Length, stream), ct);
        }).DisableAntiforgery();
        menu.MapDelete("/items/{id:guid}/image", (Guid id, ItemImages images, CancellationToken ct) => images.Remove(id, ct));
        menu.MapPut("/items/{id:guid}/prices", async (Guid id, ItemPricesRequest r, SetItemPrices set, CancellationToken ct) =>
        { var n = await set.Execute(id, r, ct); return new { prices = n }; });

        menu.MapPost("/groups", (GroupRequest r, SaveGroup save, CancellationToken ct) => save.Execute(null, r, ct));
        menu.MapPut("/groups/{id:guid}", (Guid id, GroupRequest r, SaveGroup save, CancellationToken ct) => save.Execute(id, r, ct));
        menu.MapPut("/groups/{id:guid}/prices", async (Guid id, OptionPricesRequest r, SetOptionPrices set, CancellationToken ct) =>
        { var n = await set.Execute(id, r, ct); return new { prices = n }; });

        // Price lists (Venue / Happy hour).
        menu.MapPost("/price-lists", (PriceListRequest r, SavePriceList save, CancellationToken ct) => save.Execute(null, r, ct));
        menu.MapPut("/price-lists/{id:guid}", (Guid id, PriceListRequest r, SavePriceList save, CancellationToken ct) => save.Execute(id, r, ct));
        menu.MapPost("/price-lists/{id:guid}/make-default", async (Guid id, MakeDefaultPriceList make, CancellationToken ct) =>
        { await make.Execute(id, ct); return Results.NoContent(); });

        menu.MapGet("/export.csv", async (ExportMenu export, CancellationToken ct) =>
        {
            var csv = await export.Execute(ct);
            // Prepends the UTF-8 byte-order mark so spreadsheet programs open the file as UTF-8
            // and not a legacy code page. The BOM comes from GetPreamble, and GetBytes itself
            // never emits one.
            var buffer = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            return Results.File(buffer, "text/csv; charset=utf-8", "menu.csv");
        });

        menu.MapPost("/import/preview", async (IFormFile file, [FromForm] string? options, MenuImport import, CancellationToken ct) =>
            await import.Preview(await Read(file, ct), Options(options), ct)).DisableAntiforgery();
        menu.MapPost("/import/apply", async (IFormFile file, [FromForm] string? options, MenuImport import, CancellationToken ct) =>
            await import.Apply(await Read(file, ct), Options(options), ct)).DisableAntiforgery();

        // Skipped-row CSV for the preview-highlighted rows.
        menu.MapPost("/import/skipped", async (IFormFile file, [FromForm] string? options, MenuImport import, CancellationToken ct) =>
        {
            var csv = await import.SkippedRows(await Read(file, ct), Options(options), ct);
            return Results.File(csv, "text/csv; charset=utf-8", "skipped-rows.csv");
        }).DisableAntiforgery().ReadsOnly();

        // SambaPOS read-only link — test connection + stage a people + menu import.
        menu.MapPost("/import/sambapos/test", async (SambaPosConnection r, SambaPosImport import, CancellationToken ct) =>
        { var v = await import.Test(r, ct); return new { version = v }; });
        menu.MapPost("/import/sambapos/preview", async (SambaImportRequest r, SambaPosImport import, CancellationToken ct) => await import.Preview(r, ct));
        menu.MapPost("/import/sambapos/apply", async (SambaImportRequest r, SambaPosImport import, CancellationToken ct) => await import.Apply(r, ct))
            .RedactOnReplay("people", "pinSheetPdf");

        menu.MapGet("/import/template", () => Results.File(MenuImport.Template(), "text/csv; charset=utf-8", "jalnovo-menu-template.csv"));

        // POS read model has no Licence filter (kiosk browsing should not require it), so
        // mapped separately from the licence-gated admin group.
        app.MapGet("/api/pos/menu", (GetPosMenu get, CancellationToken ct) => get.Execute(ct))
           .WithTags("Menu");

    }

    /// <summary>Read the uploaded file into a byte[], enforcing the 5 MB cap. Both the
    /// preview and apply endpoints use the same helper so the server parses identical
    /// bytes; it throws a <see cref="DomainException"/> if the upload is too large or
    /// empty.</summary>
    private static async Task<byte[]> Read(IFormFile file, CancellationToken ct)
    {
        // Rejects both an empty upload and one over 5 MB before any bytes are copied. For example,
        // a 5,242,881-byte file fails, and a 5,242,880-byte file is accepted.
        if (file.Length is > MaxImportBytes or 0)
            throw new DomainException("Choose a CSV or Excel file smaller than 5 MB.");

        // Buffer to a MemoryStream once; the parsers are happiest synchronous.
        using var buffer = new MemoryStream();
        // The whole file is buffered in memory, which the 5 MB check above keeps bounded.
        await file.CopyToAsync(buffer, ct);
        return buffer.ToArray();
    }

    /// <summary>Read the admin's per-run import options from the multipart form field.</summary>
    private static ImportOptions Options(string? json)
    {
        // With no options field sent, the defaults are used, so preview, apply and skipped-row
        // calls that omit the field all parse with the same settings.
        if (string.IsNullOrWhiteSpace(json)) return new ImportOptions(null, true, false, false);
        // A field holding the JSON literal null deserializes to null and passes through despite
        // the null-forgiving operator. Malformed JSON throws from the serializer and is never
        // caught here.
        return System.Text.Json.JsonSerializer.Deserialize<ImportOptions>(
            json, JsonDefaults.Options)!;
    }
}
