/*
 * Exercises menu admin, menu import and export, the till's menu and stock work end to end over
 * HTTP, each test on its own Server. Helpers post JSON and pull ids and fields from the replies.
 * They also build a priced category, two locations with two pack-based stock items, a supplier, a
 * printer and a supervisor whose role needs approval for chosen keys. Money is checked through
 * Balances, which first requires the trial difference to be zero. Edits send back the row version
 * read just before, so each edit must follow the read it was based on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Jalnovo.Application.Setup;

namespace Jalnovo.Tests.Api;

/// <summary>Menu admin, menu import and export, the till menu, and stock work, through HTTP (#14).</summary>
public sealed class MenuStockJobTests
{
    /// <summary>
    /// Reads the whole admin menu as one document holding categories, items, groups and price
    /// lists.
    /// </summary>
    private static async Task<JsonElement> Menu(HttpClient admin) => await Server.Json(admin.GetAsync("/api/admin/menu"));

    /// <summary>
    /// Reads a Guid property, "id" unless another name is given; it throws if the property is
    /// missing or is not a Guid.
    /// </summary>
    private static Guid Id(JsonElement e, string name = "id") => e.GetProperty(name).GetGuid();

    /// <summary>
    /// Takes the first array element whose field equals the name exactly, case included; First
    /// throws when nothing matches, which fails the test.
    /// </summary>
    private static JsonElement Named(JsonElement list, string name, string field = "name") =>
        list.EnumerateArray().First(e => e.GetProperty(field).GetString() == name);

    private static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// Renders a nullable amount for string comparisons: null becomes an empty string, and "0.##"
    /// drops trailing zeros, so 97.50 gives "97.5" and 300.00 gives "300".
    /// </summary>
    private static string Amount(JsonElement e) => e.ValueKind == JsonValueKind.Null ? "" : e.GetDecimal().ToString("0.##");

    /// <summary>
    /// Asserts the reply's status (400 unless another is given) and returns its error code. The
    /// assertion message carries the numeric status and raw body, so a wrong status shows why. A
    /// body without a code property throws, and a null code becomes an empty string.
    /// </summary>
    private static async Task<string> Code(Task<HttpResponseMessage> call, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("code").GetString() ?? "";
    }

    /// <summary>
    /// Saves an item's prices keyed by price list id, with a null value asking for that list's
    /// price to go. The row version must be the item's current one.
    /// </summary>
    private static Task<HttpResponseMessage> SetPrices(HttpClient admin, Guid item, long rowVersion, Dictionary<Guid, decimal?> prices) =>
        admin.PutAsJsonAsync($"/api/admin/menu/items/{item}/prices", new { prices, allowZero = false, rowVersion });

    /// <summary>A category and its items, each priced on the standard list (none when the price is null): the item ids by name.</summary>
    private static async Task<Dictionary<string, Guid>> Items(HttpClient admin, string category, params (string Name, decimal? Price)[] items)
    {
        var cat = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = category })));
        // The Standard list is looked up by name on each call, so it must exist; Named fails the
        // test otherwise.
        var standard = Id(Named((await Menu(admin)).GetProperty("priceLists"), "Standard"));
        var ids = new Dictionary<string, Guid>();
        foreach (var (name, price) in items)
        {
            var saved = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/items",
                new { name, shortName = "", categoryId = cat, vatRate = (decimal?)null, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() }));
            // Items given a null price are created with no price at all. The price save uses the
            // row version from the create reply, so it must come straight after the create.
            if (price is not null) await Server.Ok(SetPrices(admin, Id(saved), saved.GetProperty("rowVersion").GetInt64(), new() { [standard] = price }));
            // A repeated name overwrites the earlier id in the map.
            ids[name] = Id(saved);
        }
        return ids;
    }

    /// <summary>The ledger's balances by account code, after checking debits and credits agree.</summary>
    private static async Task<Dictionary<string, decimal>> Balances(HttpClient admin)
    {
        var accounts = await Server.Json(admin.GetAsync("/api/admin/accounts"));
        // Debits and credits must net to zero before any balance is trusted.
        Assert.Equal(0m, Dec(accounts.GetProperty("trial"), "difference"));
        // Accounts from all groups are flattened into one map keyed by account code; ToDictionary
        // throws if two accounts share a code.
        return accounts.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("accounts").EnumerateArray())
            .ToDictionary(a => a.GetProperty("code").GetString()!, a => Dec(a, "balance"));
    }

    /// <summary>Locations Bar and Store; Tusker in bottles (crates of 24) and Kenya Cane in ml (bottles of 750).</summary>
    private static async Task<(Guid Bar, Guid Store, Guid Tusker, Guid Cane)> Stock(HttpClient admin)
    {
        var bar = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Bar", active = true })));
        var store = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Store", active = true })));
        // The beer counts in bottles with a crate of 24, so 2 crates are 48 bottles. Only the bar
        // gets a reorder level, 48 bottles or two crates.
        var tusker = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/items", new
        {
            name = "Tusker", category = "Beer", baseUnit = "Bottle", packs = new[] { new { name = "Crate", factor = 24 } }, active = true,
            reorderLevels = new Dictionary<Guid, decimal?> { [bar] = 48 },
        })));
        // The spirit counts in ml with a bottle of 750, so a bottle at 900 costs 1.2 per ml.
        var cane = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/items", new
        {
            name = "Kenya Cane", category = "Spirits", baseUnit = "Ml", packs = new[] { new { name = "bottle", factor = 750 } }, active = true,
        })));
        return (bar, store, tusker, cane);
    }

    /// <summary>
    /// Posts one delivery whose lines give quantity and cost per the named unit, so a crate line
    /// costing 2400 means 100 per bottle. Only an Mpesa payment carries a reference; other payment
    /// kinds send null.
    /// </summary>
    private static async Task<JsonElement> Deliver(HttpClient client, Guid supplier, string invoice, Guid location, string payment, params (Guid Item, string Unit, decimal Quantity, decimal Cost)[] lines) =>
        await Server.Json(client.PostAsJsonAsync("/api/admin/deliveries", new
        {
            supplierId = supplier, invoiceNumber = invoice, locationId = location, payment, paymentReference = payment == "Mpesa" ? "QAB1234567" : null,
            lines = lines.Select(l => new { stockItemId = l.Item, unit = l.Unit, quantity = l.Quantity, unitCost = l.Cost }),
        }));

    /// <summary>
    /// All fields but the name are fixed, and names clash regardless of case (see name_taken
    /// below), so a second supplier needs another name.
    /// </summary>
    private static async Task<Guid> Supplier(HttpClient admin, string name = "Kenya Breweries") =>
        Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/suppliers", new { name, phone = "0711 222333", kraPin = "p051", notes = "", active = true })));

    /// <summary>
    /// A network printer owned by no terminal; its id is passed wherever a test chooses a printer.
    /// </summary>
    private static async Task<Guid> Printer(HttpClient admin) => Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/printers", new
    {
        name = "Bar printer", connectionMode = "Network9100", address = "127.0.0.1:9100", owningTerminalId = (Guid?)null,
        paperWidthMm = 80, cutAfterSlip = true, openDrawerOnReceipt = false, active = true,
    })));

    /// <summary>A supervisor signed in to the admin site, whose role needs approval for the given keys.</summary>
    private static async Task<HttpClient> Supervisor(Server server, HttpClient admin, params string[] needsApproval)
    {
        // The permission grid carries a version string that goes back with the changes, so the
        // edit applies to the grid just read.
        var grid = await Server.Json(admin.GetAsync("/api/admin/permissions"));
        var role = Id(Named(grid.GetProperty("roles"), "supervisor", "systemKey"));
        // Each given key becomes NeedsApproval for the supervisor role. With no keys nothing
        // changes here, and only the staff member and sign-in follow.
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/permissions", new
        {
            version = grid.GetProperty("version").GetString(),
            changes = needsApproval.Select(key => new { roleId = role, permissionKey = key, value = "NeedsApproval" }),
        }));
        // The reply holds the generated admin user name, which the login below pairs with this
        // password.
        var saved = await Server.Json(admin.PostAsJsonAsync("/api/admin/staff", new { name = "Otieno Ouma", roleId = role, startingPin = "4711", adminPassword = "otieno-pass-2026" }));
        // A separate client keeps its own session, so admin and supervisor calls never share a
        // sign-in.
        var client = server.CreateClient();
        await Server.Ok(client.PostAsJsonAsync("/api/admin/login",
            new { userName = saved.GetProperty("member").GetProperty("adminUserName").GetString(), password = "otieno-pass-2026" }));
        return client;
    }

    [Fact]
    public async Task Menu_editing_saves_categories_items_prices_groups_and_price_lists_and_logs_each_price()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var ids = await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m));
        var food = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "Food", itemsPerPage = 12 }));
        var menu = await Menu(admin);
        // A new setup comes with price lists named Standard and Price 2, found here by name.
        var (standard, price2) = (Id(Named(menu.GetProperty("priceLists"), "Standard")), Id(Named(menu.GetProperty("priceLists"), "Price 2")));
        var beers = Named(menu.GetProperty("categories"), "Beers");
        var tusker = Named(menu.GetProperty("items"), "Tusker");

        Assert.Equal("name_invalid", await Code(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "B" })));
        // Clearing the Standard price is refused: every item needs a price on the default list.
        Assert.Equal("default_price_required", await Code(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [standard] = null })));
        // Two prices in one call; the reply counts 2, and the log gains one row per list.
        var set = await Server.Json(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [standard] = 320m, [price2] = 250m }));
        // The price save above moved the item's row version on by one, so this edit sends the read
        // version plus one; the read version itself would be stale here.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{ids["Tusker"]}", new
        {
            name = "Tusker Lager", shortName = "Tusker", categoryId = Id(beers), vatRate = 16m, active = true, erpItemCode = "T-500",
            groupIds = Array.Empty<Guid>(), rowVersion = tusker.GetProperty("rowVersion").GetInt64() + 1,
        }));
        var log = await Server.Json(admin.GetAsync($"/api/admin/menu/price-log?itemId={ids["Tusker"]}"));

        Assert.Equal(2, set.GetProperty("prices").GetInt32());
        // The log is reversed to oldest first and then ordered by first letter only. OrderBy is
        // stable, so the two Standard rows keep their order: created at 300, then 300 to 320. An
        // empty old price marks a list that had no price before.
        Assert.Equal(["Price 2 ·250", "Standard ·300", "Standard 300·320"], log.EnumerateArray().Reverse().Select(r =>
            $"{r.GetProperty("priceListName")} {Amount(r.GetProperty("oldPrice"))}·{Amount(r.GetProperty("newPrice"))}").OrderBy(t => t[0]));
        // Every row shows the item's current name, even the rows written before the rename,
        // together with who changed it and where.
        Assert.All(log.EnumerateArray(), r => Assert.Equal(("Tusker Lager", "Akinyi Odhiambo", "Admin site"),
            (r.GetProperty("itemName").GetString(), r.GetProperty("changedBy").GetString(), r.GetProperty("where").GetString())));
        // A made-up row version is refused with 409 and code stale; the next call sends the
        // version that was read and succeeds.
        Assert.Equal("stale", await Code(admin.PutAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}", new { name = "Beer", rowVersion = 7 }), HttpStatusCode.Conflict));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}", new { name = "Beers & Ciders", rowVersion = beers.GetProperty("rowVersion").GetInt64() }));

        // Mixers starts with two options and is tied to the Beers category.
        var group = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/groups", new
        {
            name = "Mixers", minSelect = 0, maxSelect = 2, sortOrder = 1, active = true,
            options = new[] { new { id = (Guid?)null, name = "Soda", sortOrder = 1 }, new { id = (Guid?)null, name = "Tonic", sortOrder = 2 } },
            categoryIds = new[] { Id(beers) }, itemIds = Array.Empty<Guid>(),
        }));
        var mixers = Named((await Menu(admin)).GetProperty("groups"), "Mixers");
        // The option ids are read from the menu, because only the group id is taken from the
        // create reply.
        var soda = Id(mixers.GetProperty("options")[0]);
        // The update keeps Soda by id under a new name, leaves Tonic out, ties the first beer to
        // the group directly and lowers maxSelect to 1.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/groups/{Id(group)}", new
        {
            name = "Mixers", minSelect = 0, maxSelect = 1, sortOrder = 1, active = true, options = new[] { new { id = (Guid?)soda, name = "Soda water", sortOrder = 1 } },
            categoryIds = new[] { Id(beers) }, itemIds = new[] { ids["Tusker"] }, rowVersion = mixers.GetProperty("rowVersion").GetInt64(),
        }));
        // The group is read again because the update moved its row version, which the add-on price
        // call must send.
        mixers = Named((await Menu(admin)).GetProperty("groups"), "Mixers");
        var addOns = await Server.Json(admin.PutAsJsonAsync($"/api/admin/menu/groups/{Id(group)}/prices",
            new { addOns = new Dictionary<Guid, decimal> { [soda] = 20m }, rowVersion = mixers.GetProperty("rowVersion").GetInt64() }));
        Assert.Equal(1, addOns.GetProperty("prices").GetInt32());
        // An option left out of an update stays on the group as inactive rather than being
        // deleted.
        Assert.Equal(["Soda water True", "Tonic False"], mixers.GetProperty("options").EnumerateArray().Select(o => $"{o.GetProperty("name")} {o.GetProperty("active")}"));

        var terrace = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/price-lists", new { name = "Terrace" }));
        // A list can only become default once every item has a price on it, and the new list has
        // none yet.
        Assert.Equal("default_price_required", await Code(admin.PostAsync($"/api/admin/menu/price-lists/{Id(terrace)}/make-default", null)));
        // Every item on the menu gets 400 on the new list before it is made default.
        foreach (var item in (await Menu(admin)).GetProperty("items").EnumerateArray())
            await Server.Ok(SetPrices(admin, Id(item), item.GetProperty("rowVersion").GetInt64(), new() { [Id(terrace)] = 400m }));
        await Server.Ok(admin.PostAsync($"/api/admin/menu/price-lists/{Id(terrace)}/make-default", null));
        // Price 2 is renamed with the row version read near the top; nothing has edited that list
        // since, so the version still matches.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/price-lists/{price2}", new { name = "Happy Hour", active = true, rowVersion = Named(menu.GetProperty("priceLists"), "Price 2").GetProperty("rowVersion").GetInt64() }));

        // The reorder sends the full category order, with Food first.
        await Server.Ok(admin.PostAsJsonAsync("/api/admin/menu/categories/reorder", new { ids = new[] { Id(food), Id(beers) } }));
        beers = Named((await Menu(admin)).GetProperty("categories"), "Beers & Ciders");
        // Deactivating with includeItems also switches off the category's items; affected comes
        // back as 2, matching the two beers.
        var off = await Server.Json(admin.PostAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}/deactivate",
            new { includeItems = true, rowVersion = beers.GetProperty("rowVersion").GetInt64() }));
        menu = await Menu(admin);

        Assert.Equal(2, off.GetProperty("affected").GetInt32());
        Assert.Equal(["Food", "Beers & Ciders"], menu.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        // The new default list comes first here, followed by the other two.
        Assert.Equal(["Terrace True", "Happy Hour False", "Standard False"], menu.GetProperty("priceLists").EnumerateArray().Select(l => $"{l.GetProperty("name")} {l.GetProperty("isDefault")}"));
        Assert.All(menu.GetProperty("items").EnumerateArray(), i => Assert.False(i.GetProperty("active").GetBoolean()));
        var lager = Named(menu.GetProperty("items"), "Tusker Lager");
        // ownGroupIds holds groups tied to the item directly; groups reached through its category
        // are reported separately, as inheritedGroupIds in the import test shows.
        Assert.Equal((16m, "T-500", Id(group)), (Dec(lager, "vatRate"), lager.GetProperty("erpItemCode").GetString(), lager.GetProperty("ownGroupIds")[0].GetGuid()));
    }

    [Fact]
    public async Task An_item_image_is_uploaded_as_png_or_jpeg_served_from_files_and_removed()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var ids = await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m));
        // Two small bodies whose leading bytes differ by image type; the 64 bytes that follow only
        // pad them.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Enumerable.Range(0, 64).Select(i => (byte)i)];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, .. Enumerable.Range(0, 64).Select(i => (byte)i)];
        // Posts one file as the multipart field named "file", with the given file name.
        Task<HttpResponseMessage> Upload(Guid item, byte[] bytes, string name) =>
            admin.PostAsync($"/api/admin/menu/items/{item}/image", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } });

        var tusker = await Server.Json(Upload(ids["Tusker"], png, "tusker.png"));
        var pilsner = await Server.Json(Upload(ids["Pilsner"], jpeg, "pilsner.jpg"));
        // The file is fetched by the id the upload returned, using a client that never signed in.
        var served = await server.CreateClient().GetAsync($"/files/{Id(tusker, "imageFileId")}");
        // A third type is refused with code file_type, and the second item keeps its earlier
        // image.
        var refused = await Code(Upload(ids["Pilsner"], Encoding.ASCII.GetBytes("GIF89a and more bytes"), "pilsner.gif"));
        // The removal reply shows the item with imageFileId now null.
        var removed = await Server.Json(admin.DeleteAsync($"/api/admin/menu/items/{ids["Tusker"]}/image"));
        var items = (await Menu(admin)).GetProperty("items");

        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        Assert.Equal("file_type", refused);
        Assert.Equal(JsonValueKind.Null, removed.GetProperty("imageFileId").ValueKind);
        Assert.Equal(JsonValueKind.Null, Named(items, "Tusker").GetProperty("imageFileId").ValueKind);
        Assert.Equal(Id(pilsner, "imageFileId"), Id(Named(items, "Pilsner"), "imageFileId"));
    }

    /// <summary>
    /// Posts a file to one import step (preview, apply or skipped); options, when given, travel as
    /// a JSON string in a second form field.
    /// </summary>
    private static Task<HttpResponseMessage> Import(HttpClient admin, string step, byte[] file, string name, object? options = null)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
        if (options is not null) form.Add(new StringContent(JsonSerializer.Serialize(options)), "options");
        return admin.PostAsync($"/api/admin/menu/import/{step}", form);
    }

    [Fact]
    public async Task The_menu_exports_as_csv_imports_a_csv_or_xlsx_with_a_diff_per_row_and_its_skipped_rows_come_back()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m));
        // The downloaded template is kept and previewed at the end, where it reads as two new
        // items.
        var template = await (await Server.Ok(admin.GetAsync("/api/admin/menu/import/template"))).Content.ReadAsByteArrayAsync();
        // Four rows: an update to a known item, a new item in a new category, a row whose price is
        // not a number, and a row equal to what is saved.
        var csv = Encoding.UTF8.GetBytes("Category,Item Name,Price,Price 2,VAT\nBeers,Tusker,320,280,16\nSpirits,Kenya Cane,600,,\nSpirits,Gilbeys,abc,,\nBeers,Pilsner,280,,\n");

        var preview = await Server.Json(Import(admin, "preview", csv, "menu.csv"));
        // Applying a file with an error row is refused unless skipErrors is set.
        var refused = await Code(Import(admin, "apply", csv, "menu.csv"));
        // The skipped step returns just the rejected rows as CSV, each with its reason added.
        var skipped = Encoding.UTF8.GetString(await (await Server.Ok(Import(admin, "skipped", csv, "menu.csv"))).Content.ReadAsByteArrayAsync());
        // With skipErrors the good rows are saved; the unchanged row counts as neither new nor
        // updated.
        var applied = await Server.Json(Import(admin, "apply", csv, "menu.csv", new { skipErrors = true }));
        var export = await (await Server.Ok(admin.GetAsync("/api/admin/menu/export.csv"))).Content.ReadAsByteArrayAsync();
        // An export read straight back must show no differences.
        var again = await Server.Json(Import(admin, "preview", export, "menu.csv"));
        // deactivateMissing lists saved items absent from the file. The row with a blank category
        // still matches its item by name, so only the new spirit is listed.
        var kept = await Server.Json(Import(admin, "preview", Encoding.UTF8.GetBytes("Category,Item Name,Price\n,Pilsner,280\nBeers,Tusker,320\n"), "menu.csv", new { deactivateMissing = true }));

        Assert.Equal(["Updated", "New", "Error", "Unchanged"], preview.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()));
        // Changes are ordered with the Standard price first, then alphabetically. An item with no
        // Price 2 shows an empty old value, and no VAT rate reads as the business default.
        Assert.Equal(["Price: Standard 300→320", "Price: Price 2 →280", "VAT rate Business default→16%"], preview.GetProperty("rows")[0].GetProperty("changes").EnumerateArray()
            .Select(c => $"{c.GetProperty("field")} {c.GetProperty("old").GetString()}→{c.GetProperty("new")}").OrderBy(c => !c.StartsWith("Price: S")).ThenBy(c => c));
        Assert.Equal(["Spirits"], preview.GetProperty("newCategories").EnumerateArray().Select(c => c.GetString()));
        // priceChanges is 3: two on the updated item and one on the new item.
        Assert.Equal((1, 1, 1, 1, 3), (preview.GetProperty("new").GetInt32(), preview.GetProperty("updated").GetInt32(), preview.GetProperty("unchanged").GetInt32(),
            preview.GetProperty("errors").GetInt32(), preview.GetProperty("priceChanges").GetInt32()));
        Assert.Equal("import_errors", refused);
        // The rejected row keeps its five fields and gains the message as a sixth. The message is
        // quoted with its inner quotes doubled, and the line ends in CRLF.
        Assert.EndsWith("Spirits,Gilbeys,abc,,,\"The Standard price \"\"abc\"\" is not a number.\"\r\n", skipped);
        Assert.Equal((1, 1, 1), (applied.GetProperty("new").GetInt32(), applied.GetProperty("updated").GetInt32(), applied.GetProperty("skipped").GetInt32()));
        Assert.Equal(3, again.GetProperty("unchanged").GetInt32());
        // Every exported row previews as unchanged.
        Assert.Equal(again.GetProperty("rows").GetArrayLength(), again.GetProperty("unchanged").GetInt32());
        Assert.Equal(["Kenya Cane"], kept.GetProperty("toDeactivate").EnumerateArray().Select(n => n.GetString()));
        Assert.Equal(2, (await Server.Json(Import(admin, "preview", template, "template.csv"))).GetProperty("new").GetInt32());

        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Menu");
        // These headers are lower case and worded differently, and one item name differs only in
        // case from a saved item, yet all of them match.
        string[][] cells = [["category", "name", "standard", "active"], ["Beers", "tusker", "330", "yes"], ["Food", "Chips", "200", "yes"], ["Beers", "Pilsner", "", "no"]];
        for (var r = 0; r < cells.Length; r++) for (var c = 0; c < cells[r].Length; c++) sheet.Cell(r + 1, c + 1).Value = cells[r][c];
        using var file = new MemoryStream();
        book.SaveAs(file);
        var xlsx = await Server.Json(Import(admin, "preview", file.ToArray(), "menu.xlsx"));
        var done = await Server.Json(Import(admin, "apply", file.ToArray(), "menu.xlsx"));
        var items = (await Menu(admin)).GetProperty("items");

        // The second beer's blank price is not a change; only its active flag, set by "no", is.
        Assert.Equal(["Updated Tusker Price: Standard", "New Chips Price: Standard", "Updated Pilsner Active"], xlsx.GetProperty("rows").EnumerateArray()
            .Select(r => $"{r.GetProperty("status")} {r.GetProperty("name")} {string.Join(",", r.GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("field").GetString()))}"));
        Assert.Equal((1, 2), (done.GetProperty("new").GetInt32(), done.GetProperty("updated").GetInt32()));
        // This takes the highest of the item's list prices; 330 is above both earlier prices, 320
        // and 280.
        Assert.Equal(330m, Named(items, "Tusker").GetProperty("prices").EnumerateObject().Select(p => p.Value.GetDecimal()).Max());
        Assert.False(Named(items, "Pilsner").GetProperty("active").GetBoolean());
    }

    /// <summary>A SambaPOS database as its reader hands it over.</summary>
    private sealed class SambaSource(SambaPosData data) : ISambaPosSource
    {
        public Task<string> Test(SambaPosConnection connection, CancellationToken ct = default) =>
            Task.FromResult($"Connected to {connection.Database}: {data.Items.Count} menu items.");

        public Task<SambaPosData> Read(SambaPosConnection connection, CancellationToken ct = default) => Task.FromResult(data);
    }

    [Fact]
    public async Task A_sambapos_import_previews_then_brings_in_items_per_portion_prices_tags_tables_and_staff_once()
    {
        await using var server = new Server();
        await server.SetUp();
        // The data holds three menu items, one with two portions and one with no price at all, and
        // prices under an empty tag and under one named tag. It also holds a modifier group tied
        // to a category, two tables, and three staff with their source role names.
        var data = new SambaPosData(
            [new(1, "Tusker", "Beers"), new(2, "Chips", "Food"), new(3, "Soda", "Soft drinks")],
            [new(10, 1, "Bottle"), new(11, 1, "Can"), new(20, 2, "Normal"), new(30, 3, "Normal")],
            [new(10, "", 300m), new(10, "Happy", 250m), new(11, "", 280m), new(20, "", 200m)],
            [new(1, "Sauce", 0, 0)], [new(1, 1, "Ketchup", 0m), new(2, 1, "Chilli", 20m)], [new(1, null, "Food")],
            [new(1, "T1"), new(2, "T2")], [new(1, "Wanjiru Achieng", "Waiter"), new(2, "Kamau Njoroge", "Cashier"), new(3, "Boss", "Admin")], [], []);
        // The rebuilt factory swaps in the stub source. Its clients share no session with the
        // original server's, so the admin signs in again below.
        var samba = server.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddScoped<ISambaPosSource>(_ => new SambaSource(data))));
        var admin = samba.CreateClient();
        await Server.Ok(admin.PostAsJsonAsync("/api/admin/login", new { userName = "akinyi", password = "tusker-baridi-2026" }));
        var request = new { connection = new { server = "POS-SERVER\\SQLEXPRESS", database = "SambaPOS5", windowsLogin = true, user = "", password = "" }, options = new { } };

        // The test call sends only the connection part of the request.
        var test = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/test", request.connection));
        var preview = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/preview", request));
        var applied = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/apply", request));
        var again = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/apply", request));
        var menu = await Menu(admin);
        var chips = Named(menu.GetProperty("items"), "Chips");

        Assert.Equal("Connected to SambaPOS5: 3 menu items.", test.GetProperty("version").GetString());
        // An item with more than one portion becomes one item per portion name; a single-portion
        // item keeps its own name.
        Assert.Equal(["Tusker Bottle", "Tusker Can", "Chips"], preview.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        Assert.Equal(["Standard", "Happy"], preview.GetProperty("priceLists").EnumerateArray().Select(i => i.GetString()));
        // The soft drink has no price under the empty tag, which becomes Standard, so it is left
        // out and reported.
        Assert.Contains("Soda: no Standard price; skipped.", preview.GetProperty("problems").EnumerateArray().Select(p => p.GetString()));
        // Source roles map to waiter, cashier and, for Admin, supervisor.
        Assert.Equal(["waiter New", "cashier New", "supervisor New"], preview.GetProperty("users").EnumerateArray().Select(u => $"{u.GetProperty("role")} {u.GetProperty("status")}"));
        Assert.Equal(3, applied.GetProperty("people").GetArrayLength());
        // The PIN sheet comes back as base64 and decodes to bytes that begin with %PDF.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(applied.GetProperty("pinSheetPdf").GetString()!)));
        // A second apply of the same data brings in nothing at all.
        Assert.StartsWith("SambaPOS import: 0 items, 0 categories, 0 price lists, 0 modifier groups, 0 tables, 0 people", again.GetProperty("summary").GetString());
        // The named tag's price lands on a price list of that name, keyed in prices by the list
        // id.
        Assert.Equal(250m, Named(menu.GetProperty("items"), "Tusker Bottle").GetProperty("prices").GetProperty(Id(Named(menu.GetProperty("priceLists"), "Happy")).ToString()).GetDecimal());
        // The group tied to the Food category reaches Chips as an inherited group, not as its own.
        Assert.Equal(Id(Named(menu.GetProperty("groups"), "Sauce")), chips.GetProperty("inheritedGroupIds")[0].GetGuid());
        Assert.Equal(["T1", "T2"], (await Server.Json(admin.GetAsync("/api/admin/tables"))).GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task The_till_menu_has_the_terminals_price_list_else_the_default_only_active_priced_items_and_a_version_that_follows_changes()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        // The third beer and the food item are created without prices.
        var ids = await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m), ("Guinness", null));
        await Items(admin, "Food", ("Chips", null));
        var menu = await Menu(admin);
        var price2 = Id(Named(menu.GetProperty("priceLists"), "Price 2"));
        var tusker = Named(menu.GetProperty("items"), "Tusker");
        // Only the first beer gets a Price 2 price; the second beer has none on that list.
        await Server.Ok(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [price2] = 250m }));
        var (till, terminal) = await server.Pair(admin, "Bar till");

        var before = await Server.Json(till.GetAsync("/api/pos/menu"));
        // Assigning Price 2 to the terminal changes the prices the till sells at.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{terminal}/price-list", new { priceListId = price2 }));
        var happy = await Server.Json(till.GetAsync("/api/pos/menu"));
        var same = await Server.Json(till.GetAsync("/api/pos/menu"));
        var off = Named((await Menu(admin)).GetProperty("items"), "Pilsner");
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{ids["Pilsner"]}", new
        {
            name = "Pilsner", shortName = "", categoryId = off.GetProperty("categoryId").GetGuid(), vatRate = (decimal?)null, active = false,
            erpItemCode = "", groupIds = Array.Empty<Guid>(), rowVersion = off.GetProperty("rowVersion").GetInt64(),
        }));
        var after = await Server.Json(till.GetAsync("/api/pos/menu"));
        // Lists category/item price pairs in the order the till receives them, for compact
        // comparisons.
        static string Sold(JsonElement m) => string.Join(", ", m.GetProperty("categories").EnumerateArray()
            .SelectMany(c => c.GetProperty("items").EnumerateArray().Select(i => $"{c.GetProperty("name")}/{i.GetProperty("name")} {Amount(i.GetProperty("price"))}")));

        // The unpriced beer and the food category, which has no priced item, are left off the till
        // menu.
        Assert.Equal("Standard: Beers/Tusker 300, Beers/Pilsner 280", $"{before.GetProperty("priceListName")}: {Sold(before)}");
        // Under Price 2, the second beer has no price on that list, so it falls back to its
        // Standard 280.
        Assert.Equal("Price 2: Beers/Tusker 250, Beers/Pilsner 280", $"{happy.GetProperty("priceListName")}: {Sold(happy)}");
        Assert.Equal("Beers/Tusker 250", Sold(after));
        // Two reads with no change between them give the same version.
        Assert.Equal(happy.GetProperty("menuVersion").GetString(), same.GetProperty("menuVersion").GetString());
        // The price list switch and the deactivation each produce a new version: three reads,
        // three versions.
        Assert.Equal(3, new[] { before, happy, after }.Select(m => m.GetProperty("menuVersion").GetString()).Distinct().Count());
        // A client that was never paired is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/pos/menu")).StatusCode);
    }

    [Fact]
    public async Task Stock_locations_items_in_packs_the_overview_items_from_the_menu_and_recipes()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        await Items(admin, "Beers", ("Pilsner 500ml", 280m), ("Guinness Can", 300m));
        var spirits = await Items(admin, "Spirits", ("Smirnoff Tot", 150m));
        var (bar, store, tusker, cane) = await Stock(admin);

        // A second location named Bar is refused as invalid_fields.
        Assert.Equal("invalid_fields", await Code(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Bar", active = true })));
        // Row version 0 is accepted for a record not edited since it was created.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/stock/locations/{store}", new { name = "Back store", active = true, rowVersion = 0 }));
        var packs = new[] { new { name = "crate", factor = 24 }, new { name = "six", factor = 6 } };
        // The first edit with version 0 succeeds and moves the version on, so the same call again
        // is a 409 below.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/stock/items/{tusker}", new { name = "Tusker", category = "Beer", baseUnit = "Bottle", packs, active = true, rowVersion = 0 }));
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"/api/admin/stock/items/{tusker}",
            new { name = "Tusker", category = "Beer", baseUnit = "Bottle", packs, active = true, rowVersion = 0 })).StatusCode);
        // A pack may not take the base unit's name.
        Assert.Equal("pack_invalid", await Code(admin.PostAsJsonAsync("/api/admin/stock/items",
            new { name = "Coke", category = "SoftDrinks", baseUnit = "Bottle", packs = new[] { new { name = "Bottle", factor = 24 } }, active = true })));

        // Suggestions propose one stock item per menu item, and only those flagged suggested are
        // posted back to be created.
        var suggestions = await Server.Json(admin.GetAsync("/api/admin/stock/from-menu"));
        var chosen = suggestions.EnumerateArray().Where(x => x.GetProperty("suggested").GetBoolean()).ToList();
        var created = await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/from-menu", new { items = chosen }));
        // The recipe unit must be one the stock item knows; keg is not, while ml in the next call
        // matches the base unit Ml regardless of case.
        Assert.Equal("unit_unknown", await Code(admin.PutAsJsonAsync($"/api/admin/stock/recipes/{spirits["Smirnoff Tot"]}",
            new { lines = new[] { new { stockItemId = cane, quantity = 1m, unit = "keg" } } })));
        var recipe = await Server.Json(admin.PutAsJsonAsync($"/api/admin/stock/recipes/{spirits["Smirnoff Tot"]}",
            new { lines = new[] { new { stockItemId = cane, quantity = 25m, unit = "ml" } } }));
        var recipes = await Server.Json(admin.GetAsync("/api/admin/stock/recipes"));
        var overview = await Server.Json(admin.GetAsync("/api/admin/stock"));
        var locations = await Server.Json(admin.GetAsync("/api/admin/stock/locations/all"));

        // The half-litre beer is suggested with a crate of 25, which the delivery at the end
        // relies on.
        Assert.Equal(["Guinness Can Beer Can tray×24", "Pilsner 500ml Beer Bottle crate×25", "Smirnoff Tot Spirits Bottle carton×12"], suggestions.EnumerateArray()
            .Select(x => $"{x.GetProperty("stockItemName")} {x.GetProperty("stockCategory")} {x.GetProperty("baseUnit")} {x.GetProperty("packName")}×{x.GetProperty("packFactor")}"));
        Assert.Equal(["Guinness Can", "Pilsner 500ml"], chosen.Select(x => x.GetProperty("menuItem").GetString()));   // a tot is not one bottle a sale
        Assert.Equal(2, created.GetProperty("created").GetInt32());
        Assert.Equal(("ml", 25m), (recipe.GetProperty("lines")[0].GetProperty("unit").GetString(), Dec(recipe.GetProperty("lines")[0], "quantity")));
        // Every menu item now has a recipe, two from the suggestions and one set by hand.
        Assert.All(recipes.EnumerateArray(), r => Assert.True(r.GetProperty("hasRecipe").GetBoolean()));
        Assert.Empty(overview.GetProperty("noRecipe").EnumerateArray());
        Assert.Equal(["Guinness Can", "Pilsner 500ml", "Tusker", "Kenya Cane"], overview.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        var row = Named(overview.GetProperty("items"), "Tusker");
        // Packs come back smallest factor first, six before crate.
        Assert.Equal(["six", "crate"], row.GetProperty("packs").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        // The bar's 48 is the item's reorder level, nothing is on hand yet, and there is one level
        // row per location, two here.
        Assert.Equal((48m, "0 bottles", 2), (Dec(row, "reorderLevel"), row.GetProperty("onHandText").GetString(), row.GetProperty("levels").GetArrayLength()));
        Assert.Equal(48m, Dec(row.GetProperty("levels").EnumerateArray().First(l => Id(l, "locationId") == bar), "reorderLevel"));
        Assert.Equal(["Bar", "Back store"], locations.EnumerateArray().Select(l => l.GetProperty("name").GetString()));
        Assert.Empty((await Server.Json(admin.GetAsync($"/api/admin/stock/items/{tusker}/movements"))).EnumerateArray());
        var pilsner = Id(Named(overview.GetProperty("items"), "Pilsner 500ml"));
        // Two crates at 2400 are 50 bottles at 96 each, plus 6 loose bottles at 110.
        await Deliver(admin, await Supplier(admin), "INV-1", bar, "OnCredit", (pilsner, "crate", 2, 2400m), (pilsner, "bottle", 6, 110m));
        Assert.Equal(97.5m, Dec(Named((await Server.Json(admin.GetAsync("/api/admin/stock"))).GetProperty("items"), "Pilsner 500ml"), "averageCost"));  // (50 × 96 + 6 × 110) / 56
    }

    [Fact]
    public async Task Waste_and_transfers_post_at_once_or_wait_for_another_head_and_the_ledger_balances()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (bar, store, tusker, cane) = await Stock(admin);
        var supplier = await Supplier(admin);
        // The bar gets 48 beers at 100 each; the store gets 1500 ml of spirit at 1.2 per ml.
        await Deliver(admin, supplier, "INV-1", bar, "OnCredit", (tusker, "crate", 2, 2400m));
        await Deliver(admin, supplier, "INV-2", store, "OnCredit", (cane, "bottle", 2, 900m));
        var printer = await Printer(admin);
        // Waste and receiving by the supervisor need another head's approval.
        var supervisor = await Supervisor(server, admin, "stock.waste", "stock.receive");

        // Waste by the admin posts at once: 3 bottles at 100 is 300.
        var broken = await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/waste", new { stockItemId = tusker, locationId = bar, quantity = 3, unit = "bottle", reason = "broken" }));
        // A reason of Other needs a note, and a note of only whitespace does not count.
        Assert.Equal("note_required", await Code(admin.PostAsJsonAsync("/api/admin/stock/waste", new { stockItemId = tusker, locationId = bar, quantity = 1, reason = "Other", note = " " })));
        // The supervisor's waste waits for approval: one 750 ml bottle at 1.2 per ml is 900.
        var spilt = await Server.Json(supervisor.PostAsJsonAsync("/api/admin/stock/waste", new { stockItemId = cane, locationId = store, quantity = 1, unit = "bottle", reason = "Spilt" }));
        var asked = await Server.Json(supervisor.PostAsJsonAsync("/api/admin/stock/transfers", new
        {
            fromLocationId = store, toLocationId = bar, lines = new[] { new { stockItemId = cane, quantity = 1m, unit = "bottle" } },
        }));
        var awaiting = await Server.Json(admin.GetAsync("/api/admin/stock/awaiting"));
        // The supervisor cannot approve it and gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await supervisor.PostAsync($"/api/admin/stock/activity/{Id(spilt)}/approve", null)).StatusCode);
        var approved = await Server.Json(admin.PostAsync($"/api/admin/stock/activity/{Id(spilt)}/approve", null));
        var rejected = await Server.Json(admin.PostAsJsonAsync($"/api/admin/stock/activity/{Id(asked)}/reject", new { note = "Not today" }));
        // A request that has already been decided cannot be approved again.
        Assert.Equal("not_pending", await Code(admin.PostAsync($"/api/admin/stock/activity/{Id(asked)}/approve", null), HttpStatusCode.Conflict));
        // A line with an empty unit counts in the base unit, so this moves 24 + 2 = 26 bottles;
        // the printer id makes it print a slip.
        var moved = await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/transfers", new
        {
            fromLocationId = bar, toLocationId = store, printerId = printer,
            lines = new[] { new { stockItemId = tusker, quantity = 1m, unit = "crate" }, new { stockItemId = tusker, quantity = 2m, unit = "" } },
        }));
        // A transfer to the same location is refused with this message.
        Assert.Equal("Choose two different locations.", (await (await admin.PostAsJsonAsync("/api/admin/stock/transfers",
            new { fromLocationId = bar, toLocationId = bar, lines = Array.Empty<object>() })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var activity = await Server.Json(admin.GetAsync("/api/admin/stock/activity"));
        var levels = (await Server.Json(admin.GetAsync("/api/admin/stock"))).GetProperty("items").EnumerateArray()
            .SelectMany(i => i.GetProperty("levels").EnumerateArray().Select(l => $"{i.GetProperty("name")}@{(Id(l, "locationId") == bar ? "Bar" : "Store")} {Amount(l.GetProperty("onHand"))}"));
        var balances = await Balances(admin);

        Assert.Equal(("Posted", 300m), (broken.GetProperty("status").GetString(), Dec(broken, "value")));
        Assert.Equal(("Pending", 900m), (spilt.GetProperty("status").GetString(), Dec(spilt, "value")));
        Assert.Equal([Id(spilt), Id(asked)], awaiting.EnumerateArray().Select(a => Id(a)).Order());
        Assert.Equal(("Posted", "Akinyi Odhiambo", 900m), (approved.GetProperty("status").GetString(), approved.GetProperty("approvedBy").GetString(), Dec(approved, "value")));
        Assert.Equal(("Rejected", "Not today"), (rejected.GetProperty("status").GetString(), rejected.GetProperty("note").GetString()));
        Assert.Equal(("Posted", "Bar → Store"), (moved.GetProperty("status").GetString(), moved.GetProperty("location").GetString()));
        Assert.Equal(["Transfer Posted", "Transfer Rejected", "Waste Posted", "Waste Posted"], activity.EnumerateArray().Select(a => $"{a.GetProperty("kind")} {a.GetProperty("status")}").Order());
        // Bar beer: 48 − 3 wasted − 26 moved = 19. The store's 1500 ml less the approved 750 ml
        // leaves 750. The rejected transfer moved nothing, so the bar's spirit row stays at 0.
        Assert.Equal(["Tusker@Bar 19", "Tusker@Store 26", "Kenya Cane@Bar 0", "Kenya Cane@Store 750"], levels);
        // Losses are 300 + 900 = 1200. Stock started at 4800 + 1800 = 6600, all of it owed to the
        // supplier on credit.
        Assert.Equal((1200m, 6600m - 1200m, 6600m), (balances["STOCK_LOSS"], balances["STOCK"], balances["SUPPLIER_PAYABLES"]));
        var slip = await Printed(server, "Stock");
        // The slip lists each transfer line by quantity and unit.
        Assert.Matches("1 crate +Tusker", slip);
        Assert.Matches("2 bottle +Tusker", slip);
    }

    [Fact]
    public async Task Deliveries_move_the_average_cost_post_their_journal_owe_the_supplier_and_are_approved_rejected_and_reversed()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (bar, _, tusker, cane) = await Stock(admin);
        var supplier = await Supplier(admin);
        // Supplier names clash regardless of case.
        Assert.Equal("name_taken", await Code(admin.PostAsJsonAsync("/api/admin/suppliers", new { name = "KENYA BREWERIES", active = true })));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/suppliers/{supplier}", new { name = "Kenya Breweries Ltd", phone = "0711 222333", kraPin = "p051", notes = "Tuesdays", active = true, rowVersion = 0 }));
        var supervisor = await Supervisor(server, admin, "stock.receive");

        // Two crates at 2400 (48 bottles at 100) and one spirit bottle at 900 come to 5700 on
        // credit.
        var first = await Deliver(admin, supplier, "INV-1", bar, "OnCredit", (tusker, "crate", 2, 2400m), (cane, "bottle", 1, 900m));
        // Invoice numbers clash regardless of case: inv-1 collides with INV-1 and gets 409.
        Assert.Equal("invoice_used", await Code(admin.PostAsJsonAsync("/api/admin/deliveries",
            new { supplierId = supplier, invoiceNumber = "inv-1", locationId = bar, payment = "Cash", lines = new[] { new { stockItemId = tusker, quantity = 1 } } }), HttpStatusCode.Conflict));
        // One crate at 2640 adds 24 bottles at 110, paid by Mpesa.
        var second = await Deliver(admin, supplier, "INV-2", bar, "Mpesa", (tusker, "crate", 1, 2640m));
        var averaged = Dec(Named((await Server.Json(admin.GetAsync("/api/admin/stock"))).GetProperty("items"), "Tusker"), "averageCost");
        // Last cost is given for the unit asked for, so the crate price 2640 comes back.
        var lastCost = await Server.Json(admin.GetAsync($"/api/admin/deliveries/last-cost?supplierId={supplier}&stockItemId={tusker}&unit=crate"));
        // The supervisor's two deliveries of 6 bottles at 110 (660) both wait; one is approved and
        // one rejected below.
        var waiting = await Deliver(supervisor, supplier, "INV-3", bar, "Cash", (tusker, "bottle", 6, 110m));
        var refused = await Deliver(supervisor, supplier, "INV-4", bar, "Cash", (tusker, "bottle", 6, 110m));
        var approved = await Server.Json(admin.PostAsync($"/api/admin/deliveries/{Id(waiting)}/approve", null));
        var rejected = await Server.Json(admin.PostAsJsonAsync($"/api/admin/deliveries/{Id(refused)}/reject", new { note = "Not ours" }));
        // A blank reason is refused.
        Assert.Equal("reason_required", await Code(supervisor.PostAsJsonAsync($"/api/admin/deliveries/{Id(second)}/reverse", new { reason = " " })));
        // The supervisor's reversal request waits until the admin approves it.
        var asked = await Server.Json(supervisor.PostAsJsonAsync($"/api/admin/deliveries/{Id(second)}/reverse", new { reason = "Billed twice" }));
        var reversed = await Server.Json(admin.PostAsync($"/api/admin/deliveries/{Id(second)}/reverse/approve", null));
        var stock = Named((await Server.Json(admin.GetAsync("/api/admin/stock"))).GetProperty("items"), "Tusker");
        var movements = await Server.Json(admin.GetAsync($"/api/admin/stock/items/{tusker}/movements"));
        var owed = Dec((await Server.Json(admin.GetAsync("/api/admin/suppliers")))[0], "owed");
        var balances = await Balances(admin);

        Assert.Equal(("Posted", 5700m), (first.GetProperty("status").GetString(), Dec(first, "total")));
        Assert.Equal(103.3333m, averaged);                              // (48 × 100 + 24 × 110) / 72
        Assert.Equal(2640m, Dec(lastCost, "unitCost"));
        Assert.Equal(("Pending", "Posted", "Akinyi Odhiambo"), (waiting.GetProperty("status").GetString(), approved.GetProperty("status").GetString(), approved.GetProperty("approvedBy").GetString()));
        Assert.Equal(("Rejected", "Not ours"), (rejected.GetProperty("status").GetString(), rejected.GetProperty("rejectNote").GetString()));
        Assert.Equal(("Pending", "Posted"), (asked.GetProperty("reversalStatus").GetString(), reversed.GetProperty("reversalStatus").GetString()));
        Assert.Equal((54m, 101.111m), (Dec(stock, "onHand"), Dec(stock, "averageCost")));     // (78 × 103.8461 − 24 × 110) / 54: INV-2 taken out again
        // Movements come newest first, and the rejected delivery has none.
        Assert.Equal(["DeliveryReversal -24", "Delivery 6", "Delivery 24", "Delivery 48"], movements.EnumerateArray().Select(m => $"{m.GetProperty("kind")} {Amount(m.GetProperty("quantity"))}"));
        Assert.Equal("Delivery · Kenya Breweries Ltd INV-1", movements[3].GetProperty("reference").GetString());
        Assert.Equal(5700m, owed);
        // Stock is INV-1's 5700 plus the approved 660. The payable covers only the credit
        // delivery. The Mpesa payment and its reversal net to 0, and the cash delivery takes 660
        // from SAFE.
        Assert.Equal((5700m + 660m, 5700m, 0m, -660m), (balances["STOCK"], balances["SUPPLIER_PAYABLES"], balances["MPESA"], balances["SAFE"]));
        // Once the item has movements, its base unit cannot change.
        Assert.Equal("base_unit_locked", await Code(admin.PutAsJsonAsync($"/api/admin/stock/items/{tusker}", new { name = "Tusker", category = "Beer", baseUnit = "Can", packs = Array.Empty<object>(), active = true })));
    }

    [Fact]
    public async Task A_stock_count_is_blind_until_submitted_then_its_variance_is_approved_into_the_books_and_its_sheet_prints()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (bar, _, tusker, cane) = await Stock(admin);
        // The bar holds 48 beers at 100 and 750 ml of spirit at 1.2 per ml.
        await Deliver(admin, await Supplier(admin), "INV-1", bar, "OnCredit", (tusker, "crate", 2, 2400m), (cane, "bottle", 1, 900m));
        var printer = await Printer(admin);
        // With no keys given, this supervisor can run a count but, as shown below, cannot approve
        // it.
        var counter = await Supervisor(server, admin);

        var count = await Server.Json(counter.PostAsJsonAsync("/api/admin/stock-counts", new { locationId = bar, kind = "Full", isOpening = false }));
        var path = $"/api/admin/stock-counts/{Id(count)}";
        // A second count at the same location while one is open is a 409.
        Assert.Equal("count_open", await Code(admin.PostAsJsonAsync("/api/admin/stock-counts", new { locationId = bar, kind = "Full", isOpening = false }), HttpStatusCode.Conflict));
        // Counts are entered per unit and summed: 1 crate + 20 bottles = 44 bottles.
        var draft = await Server.Json(counter.PutAsJsonAsync($"{path}/lines", new { lines = new[] { new { stockItemId = tusker, entered = new Dictionary<string, decimal> { ["crate"] = 1, ["bottle"] = 20 } } } }));
        // Submitting with an item left uncounted is refused.
        Assert.Equal("uncounted", await Code(counter.PostAsync($"{path}/submit", null)));
        // A later lines call adds the spirit without clearing the beer: 1 bottle + 100 ml = 850
        // ml.
        await Server.Ok(counter.PutAsJsonAsync($"{path}/lines", new { lines = new[] { new { stockItemId = cane, entered = new Dictionary<string, decimal> { ["bottle"] = 1, ["ml"] = 100 } } } }));
        var submitted = await Server.Json(counter.PostAsync($"{path}/submit", null));
        Assert.Equal(HttpStatusCode.Forbidden, (await counter.PostAsync($"{path}/approve", null)).StatusCode);
        // Rejection returns the count to Draft and hides the expected figures again.
        var rejected = await Server.Json(admin.PostAsJsonAsync($"{path}/reject", new { note = "Count the Cane again" }));
        await Server.Ok(counter.PostAsync($"{path}/submit", null));
        var approved = await Server.Json(admin.PostAsync($"{path}/approve", null));
        var list = await Server.Json(admin.GetAsync("/api/admin/stock-counts"));
        var balances = await Balances(admin);
        var sheet = await (await Server.Ok(admin.GetAsync($"{path}/sheet.pdf"))).Content.ReadAsByteArrayAsync();
        await Server.Ok(admin.PostAsJsonAsync($"{path}/print", new { printerId = printer }));
        // An unknown printer id gets this message.
        Assert.Equal("Choose a printer that is switched on.", (await (await admin.PostAsJsonAsync($"{path}/print", new { printerId = Guid.NewGuid() }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        Assert.True(draft.GetProperty("blind").GetBoolean());
        // While blind, expected is null. PadLeft(1, '-') turns Amount's empty string into "-", so
        // an uncounted line reads "- -".
        Assert.Equal(["Tusker 44 -", "Kenya Cane - -"], draft.GetProperty("lines").EnumerateArray().Select(l => $"{l.GetProperty("stockItem")} {Amount(l.GetProperty("counted")).PadLeft(1, '-')} {Amount(l.GetProperty("expected")).PadLeft(1, '-')}"));
        // Beer: 44 − 48 = −4 bottles at 100 = −400. Spirit: 850 − 750 = 100 ml at 1.2 = 120. The
        // net is −280, with one item short.
        Assert.Equal(["Tusker 44/48 -400", "Kenya Cane 850/750 120"], submitted.GetProperty("lines").EnumerateArray()
            .Select(l => $"{l.GetProperty("stockItem")} {Amount(l.GetProperty("counted"))}/{Amount(l.GetProperty("expected"))} {Amount(l.GetProperty("value"))}"));
        Assert.Equal((-280m, 1), (Dec(submitted, "varianceValue"), submitted.GetProperty("itemsShort").GetInt32()));
        Assert.Equal(("Draft", true), (rejected.GetProperty("status").GetString(), rejected.GetProperty("blind").GetBoolean()));
        Assert.Equal(("Approved", -280m), (approved.GetProperty("status").GetString(), Dec(approved, "varianceValue")));
        Assert.Equal("Approved", list[0].GetProperty("status").GetString());
        // Only the net −280 reaches the books, as a stock loss taken from 5700 of stock.
        Assert.Equal((280m, 5700m - 280m), (balances["STOCK_LOSS"], balances["STOCK"]));
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(sheet))
            Assert.Matches("Stock count · Bar.*Tusker.*crate.*bottle.*Kenya Cane.*bottle.*ml", string.Join(" ", pdf.GetPages().Select(p => p.Text)));
        // The printed sheet leaves a blank per unit, to be filled in by hand.
        Assert.Matches("STOCK COUNT(.|\\n)*Tusker(.|\\n)*crate ____  bottle ____", await Printed(server, "Receipt"));
    }

    [Fact]
    public async Task Sending_a_round_sells_its_recipes_from_the_tills_location_and_a_void_returns_the_stock_or_books_the_pour_as_loss()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var menu = await Items(admin, "Drinks", ("Tusker Lager", 300m), ("Kenya Cane Tot", 150m));
        var (bar, _, tusker, cane) = await Stock(admin);
        // The bar holds 24 bottles at 100 and 750 ml at 1 per ml.
        await Deliver(admin, await Supplier(admin), "INV-1", bar, "OnCredit", (tusker, "crate", 1, 2400m), (cane, "bottle", 1, 750m));
        // An empty unit means the base unit: one bottle per beer sold.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/stock/recipes/{menu["Tusker Lager"]}", new { lines = new[] { new { stockItemId = tusker, quantity = 1m, unit = "" } } }));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/stock/recipes/{menu["Kenya Cane Tot"]}", new { lines = new[] { new { stockItemId = cane, quantity = 25m, unit = "ml" } } }));
        var printer = await Printer(admin);
        var (till, terminal) = await server.Pair(admin, "Bar till");
        var row = Named(await Server.Json(admin.GetAsync("/api/admin/terminals")), "Bar till");
        // Dispense and receipt printing both go to the one printer.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{terminal}", new
        {
            name = "Bar till", priceListId = (Guid?)null, dispensePrinterId = printer, dispenseHeader = (string?)null, receiptPrinterId = printer,
            active = true, rowVersion = row.GetProperty("rowVersion").GetInt64(),
        }));
        // The day is opened before the waiter opens a ticket.
        await Server.Ok(admin.PostAsync("/api/day/open", null));
        var waiter = await server.SignIn(till, "2580");
        var ticket = await Server.Json(waiter.PostAsJsonAsync("/api/pos/tickets", new
        {
            customerName = "Walk-in", lines = new[] { new { menuItemId = menu["Tusker Lager"], quantity = 2m }, new { menuItemId = menu["Kenya Cane Tot"], quantity = 2m } },
        }));
        // Takes a snapshot of on-hand beer and spirit, cost of sales and stock loss, read through
        // Balances so the ledger is checked each time.
        async Task<(string Stock, decimal Sales, decimal Loss)> State()
        {
            var items = (await Server.Json(admin.GetAsync("/api/admin/stock"))).GetProperty("items");
            var books = await Balances(admin);
            return ($"{Amount(Named(items, "Tusker").GetProperty("onHand"))} {Amount(Named(items, "Kenya Cane").GetProperty("onHand"))}", books["COST_OF_SALES"], books["STOCK_LOSS"]);
        }
        var path = $"/api/pos/tickets/{Id(ticket)}";
        var before = await State();
        await Server.Ok(waiter.PostAsync($"{path}/send", null));
        var sold = await State();
        // A void needs a reason the server accepts, and "Changed" is refused.
        Assert.Equal("reason_required", await Code(waiter.PostAsJsonAsync($"{path}/lines/{Id(Named(ticket.GetProperty("lines"), "Tusker Lager"))}/void", new { quantity = 1, reason = "Changed" })));
        // An unpoured beer goes back to stock, leaving 23 on hand and taking 100 off cost of
        // sales.
        await Server.Ok(waiter.PostAsJsonAsync($"{path}/lines/{Id(Named(ticket.GetProperty("lines"), "Tusker Lager"))}/void", new { quantity = 1, reason = "Customer changed mind", wasPoured = false }));
        // A poured tot stays out of stock: its 25 moves from cost of sales to stock loss, leaving
        // cost of sales at 125.
        await Server.Ok(waiter.PostAsJsonAsync($"{path}/lines/{Id(Named(ticket.GetProperty("lines"), "Kenya Cane Tot"))}/void", new { quantity = 1, reason = "Spilled or broken", wasPoured = true }));
        var voided = await State();
        var trail = await Server.Json(admin.GetAsync($"/api/admin/stock/items/{tusker}/movements"));

        Assert.Equal(("24 750", 0m, 0m), before);
        Assert.Equal(("22 700", 250m, 0m), sold);                       // 2 bottles at 100, 2 tots of 25 ml at 1
        Assert.Equal(("23 700", 125m, 25m), voided);                    // a bottle back on the shelf; the poured tot is a loss
        // Movements come newest first and carry the till's location.
        Assert.Equal(["VoidReturn 1 Bar", "Sale -2 Bar"], trail.EnumerateArray().Take(2).Select(m => $"{m.GetProperty("kind")} {Amount(m.GetProperty("quantity"))} {m.GetProperty("location")}"));
        Assert.Equal($"#{ticket.GetProperty("number")} · Tusker Lager", trail[1].GetProperty("reference").GetString());
    }

    /// <summary>The text of the first slip of a kind the print queue wrote to the server's output folder.</summary>
    private static async Task<string> Printed(Server server, string kind)
    {
        // The print queue writes later, so this polls up to 100 times at 100 ms, about ten
        // seconds, for a file whose name contains -kind-. If none appears, First throws.
        var folder = Path.Combine(server.Folder, "print-output");
        for (var i = 0; i < 100 && !(Directory.Exists(folder) && Directory.EnumerateFiles(folder, $"*-{kind}-*").Any()); i++) await Task.Delay(100);
        // Slips are read as Latin-1, one byte per character.
        return Encoding.Latin1.GetString(File.ReadAllBytes(Directory.EnumerateFiles(folder, $"*-{kind}-*").First()));
    }
}
