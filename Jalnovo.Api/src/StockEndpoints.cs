/*
 * Registers the admin HTTP routes for inventory: stock items and areas, menu-based item creation,
 * recipes, waste and transfers, suppliers, deliveries and stock counts. Each handler gets a
 * service by dependency injection, passes the route, query and body values to one method and
 * returns what that method returns. Four route groups share the same setup of authorization plus
 * the Inventory licence, so every route here needs both. Create and update routes for locations,
 * items, suppliers and recipes share one Save method each.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Jalnovo.Api.Platform;
using Jalnovo.Application.Setup;
using Jalnovo.Application.Stock;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Api.Endpoints;

/// <summary>
/// Stock management – items, delivery receipts with recorded cost, movement
/// history and the overview that shows where the value sits.
/// </summary>
public static class StockEndpoints
{
    /// <summary>
    /// Extension method on WebApplication, so these routes exist only if startup calls it.
    /// </summary>
    public static void MapStockEndpoints(this WebApplication app)
    {
        // Conventions set on the group apply to every route mapped through g, so a route added on
        // app directly would skip authorization and the licence check.
        var g = app.MapGroup("/api/admin/stock").WithTags("Stock")
            .RequireAuthorization()
            .RequiresLicence(LicensedFeature.Inventory);

        // locationId is an optional query value; when it is absent, null goes to Overview, which
        // decides what an unfiltered overview holds.
        g.MapGet("/", async (Guid? locationId, StockCatalog catalog, CancellationToken ct) =>
            await catalog.Overview(locationId, ct));

        // ---- Areas (stock locations) ---------------------------------------------------
        g.MapGet("/locations", async (StockCatalog catalog, CancellationToken ct) =>
            await catalog.Locations(ct));

        // The listing here comes from StockLocations.List, a different service from the
        // StockCatalog.Locations call used by /locations.
        g.MapGet("/locations/all", async (StockLocations locations, CancellationToken ct) =>
            await locations.List(ct));

        // Passing null as the id makes this the create path of Save, while the PUT below passes
        // the route id; the {id:guid} constraint means a non-GUID segment matches no route.
        g.MapPost("/locations", async (SaveLocationRequest r, StockLocations locations, CancellationToken ct) =>
            await locations.Save(null, r, ct));

        g.MapPut("/locations/{id:guid}", async (Guid id, SaveLocationRequest r, StockLocations locations, CancellationToken ct) =>
            await locations.Save(id, r, ct));

        // ---- Menu items → stock items ---------------------------------------------------
        g.MapGet("/from-menu", async (StockFromMenu helper, CancellationToken ct) =>
            await helper.Suggestions(ct));

        // The number of stock items created is wrapped in an object, so clients read it as a field
        // and not as a bare value.
        g.MapPost("/from-menu", async (CreateFromMenuRequest r, StockFromMenu helper, CancellationToken ct) =>
            new { created = await helper.Create(r, ct) });

        // from and to are optional query dates, forwarded unchanged, so either end of the range
        // may be null.
        g.MapGet("/items/{id:guid}/movements", async (Guid id, DateOnly? from, DateOnly? to, StockCatalog catalog, CancellationToken ct) =>
            await catalog.History(id, from, to, ct));

        // Save returns the item id, which is wrapped as { id } for both create and update so
        // clients read the same field.
        g.MapPost("/items", async (SaveStockItemRequest r, StockItemCommands items, CancellationToken ct) =>
            new { id = await items.Save(null, r, ct) });
        g.MapPut("/items/{id:guid}", async (Guid id, SaveStockItemRequest r, StockItemCommands items, CancellationToken ct) =>
            new { id = await items.Save(id, r, ct) });

        // ---- Recipes — what one portion of each menu item uses up -----------------
        g.MapGet("/recipes", async (RecipeCommands recipes, CancellationToken ct) =>
            await recipes.MenuItems(ct));

        // The key here is a menu item id, not a stock item id; a recipe belongs to the menu item.
        g.MapGet("/recipes/{menuItemId:guid}", async (Guid menuItemId, RecipeCommands recipes, CancellationToken ct) =>
            await recipes.Get(menuItemId, ct));

        g.MapPut("/recipes/{menuItemId:guid}", async (Guid menuItemId, SaveRecipeRequest r, RecipeCommands recipes, CancellationToken ct) =>
            await recipes.Save(menuItemId, r, ct));

        // ---- Waste / write-off ------------------------------------------------------------
        g.MapPost("/waste", async (RecordWasteRequest r, WasteAndTransferCommands c, CancellationToken ct) =>
            await c.RecordWaste(r, ct));

        // ---- Moving stock between areas ---------------------------------------------------
        g.MapPost("/transfers", async (TransferRequest r, WasteAndTransferCommands c, CancellationToken ct) =>
            await c.RecordTransfer(r, ct));

        // activity, filtered by kind and start day
        g.MapGet("/activity", async (string? kind, DateOnly? from, WasteAndTransferCommands c, CancellationToken ct) =>
            await c.Activity(kind, from, null, ct));

        // approving or rejecting a single movement
        g.MapPost("/activity/{id:guid}/approve", async (Guid id, WasteAndTransferCommands c, CancellationToken ct) =>
            await c.Approve(id, ct));

        // Unlike approve, rejecting takes a RejectStockRequest body in addition to the movement
        // id.
        g.MapPost("/activity/{id:guid}/reject", async (Guid id, RejectStockRequest r, WasteAndTransferCommands c, CancellationToken ct) =>
            await c.Reject(id, r, ct));

        // Execute lists whatever AwaitingApproval collects; it takes no filters.
        g.MapGet("/awaiting", async (AwaitingApproval awaiting, CancellationToken ct) =>
            await awaiting.Execute(ct));

        // Suppliers get their own URL prefix but repeat the group's authorization and Inventory
        // licence.
        var sup = app.MapGroup("/api/admin/suppliers").WithTags("Stock")
            .RequireAuthorization()
            .RequiresLicence(LicensedFeature.Inventory);
        sup.MapGet("/", async (SupplierCommands s, CancellationToken ct) => await s.List(ct));
        sup.MapPost("/", async (SaveSupplierRequest r, SupplierCommands s, CancellationToken ct) =>
            await s.Save(null, r, ct));
        sup.MapPut("/{id:guid}", async (Guid id, SaveSupplierRequest r, SupplierCommands s, CancellationToken ct) =>
            await s.Save(id, r, ct));

        var del = app.MapGroup("/api/admin/deliveries").WithTags("Stock")
            .RequireAuthorization()
            .RequiresLicence(LicensedFeature.Inventory);
        del.MapGet("/", async (DeliveryCommands d, CancellationToken ct) => await d.List(ct));
        del.MapGet("/{id:guid}", async (Guid id, DeliveryCommands d, CancellationToken ct) => await d.Get(id, ct));
        // supplierId, stockItemId and unit are non-nullable query parameters, so minimal API
        // binding rejects a request missing any of them with 400 before LastCost runs.
        del.MapGet("/last-cost", async (Guid supplierId, Guid stockItemId, string unit, DeliveryCommands d, CancellationToken ct) =>
            await d.LastCost(supplierId, stockItemId, unit, ct));
        del.MapPost("/", async (ReceiveDeliveryRequest r, DeliveryCommands d, CancellationToken ct) =>
            await d.Receive(r, ct));
        del.MapPost("/{id:guid}/approve", async (Guid id, DeliveryCommands d, CancellationToken ct) =>
            await d.Approve(id, ct));
        del.MapPost("/{id:guid}/reject", async (Guid id, RejectStockRequest r, DeliveryCommands d, CancellationToken ct) =>
            await d.Reject(id, r, ct));
        // A reversal takes its own request body and has its own approval route below, apart from
        // approving the delivery.
        del.MapPost("/{id:guid}/reverse", async (Guid id, ReverseDeliveryRequest r, DeliveryCommands d, CancellationToken ct) =>
            await d.Reverse(id, r, ct));
        del.MapPost("/{id:guid}/reverse/approve", async (Guid id, DeliveryCommands d, CancellationToken ct) =>
            await d.ApproveReversal(id, ct));

        // Stock counts repeat the same authorization and licence setup under their own prefix.
        var cnt = app.MapGroup("/api/admin/stock-counts").WithTags("Stock")
            .RequireAuthorization()
            .RequiresLicence(LicensedFeature.Inventory);
        cnt.MapGet("/", async (StockCountCommands c, CancellationToken ct) => await c.List(ct));
        cnt.MapGet("/{id:guid}", async (Guid id, StockCountCommands c, CancellationToken ct) => await c.Get(id, ct));
        // Start, Enter (PUT of lines), Submit, then Approve or Reject expose the steps of a count;
        // any ordering between them is checked inside StockCountCommands.
        cnt.MapPost("/", async (StartCountRequest r, StockCountCommands c, CancellationToken ct) => await c.Start(r, ct));
        cnt.MapPut("/{id:guid}/lines", async (Guid id, EnterCountsRequest r, StockCountCommands c, CancellationToken ct) =>
            await c.Enter(id, r, ct));
        cnt.MapPost("/{id:guid}/submit", async (Guid id, StockCountCommands c, CancellationToken ct) => await c.Submit(id, ct));
        cnt.MapPost("/{id:guid}/approve", async (Guid id, StockCountCommands c, CancellationToken ct) => await c.Approve(id, ct));
        cnt.MapPost("/{id:guid}/reject", async (Guid id, RejectStockRequest r, StockCountCommands c, CancellationToken ct) =>
            await c.Reject(id, r, ct));
        cnt.MapGet("/{id:guid}/sheet.pdf", async (Guid id, StockCountCommands c, CancellationToken ct) =>
        {
            var pdf = await c.SheetPdf(id, ct);
            // The PDF bytes are sent with a PDF content type and a fixed download name, so every
            // count downloads as count-sheet.pdf.
            return Results.File(pdf, "application/pdf", "count-sheet.pdf");
        });
        // PrintSheet has no result to return, so the route answers 204 No Content when it
        // completes.
        cnt.MapPost("/{id:guid}/print", async (Guid id, PrintCountSheetRequest r, StockCountCommands c, CancellationToken ct) =>
        { await c.PrintSheet(id, r, ct); return Results.NoContent(); });
    }
}
