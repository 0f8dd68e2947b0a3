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
    private static async Task<JsonElement> Menu(HttpClient admin) => await Server.Json(admin.GetAsync("/api/admin/menu"));

    private static Guid Id(JsonElement e, string name = "id") => e.GetProperty(name).GetGuid();

    private static JsonElement Named(JsonElement list, string name, string field = "name") =>
        list.EnumerateArray().First(e => e.GetProperty(field).GetString() == name);

    private static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    private static string Amount(JsonElement e) => e.ValueKind == JsonValueKind.Null ? "" : e.GetDecimal().ToString("0.##");

    private static async Task<string> Code(Task<HttpResponseMessage> call, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("code").GetString() ?? "";
    }

    private static Task<HttpResponseMessage> SetPrices(HttpClient admin, Guid item, long rowVersion, Dictionary<Guid, decimal?> prices) =>
        admin.PutAsJsonAsync($"/api/admin/menu/items/{item}/prices", new { prices, allowZero = false, rowVersion });

    /// <summary>A category and its items, each priced on the standard list (none when the price is null): the item ids by name.</summary>
    private static async Task<Dictionary<string, Guid>> Items(HttpClient admin, string category, params (string Name, decimal? Price)[] items)
    {
        var cat = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = category })));
        var standard = Id(Named((await Menu(admin)).GetProperty("priceLists"), "Standard"));
        var ids = new Dictionary<string, Guid>();
        foreach (var (name, price) in items)
        {
            var saved = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/items",
                new { name, shortName = "", categoryId = cat, vatRate = (decimal?)null, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() }));
            if (price is not null) await Server.Ok(SetPrices(admin, Id(saved), saved.GetProperty("rowVersion").GetInt64(), new() { [standard] = price }));
            ids[name] = Id(saved);
        }
        return ids;
    }

    /// <summary>The ledger's balances by account code, after checking debits and credits agree.</summary>
    private static async Task<Dictionary<string, decimal>> Balances(HttpClient admin)
    {
        var accounts = await Server.Json(admin.GetAsync("/api/admin/accounts"));
        Assert.Equal(0m, Dec(accounts.GetProperty("trial"), "difference"));
        return accounts.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("accounts").EnumerateArray())
            .ToDictionary(a => a.GetProperty("code").GetString()!, a => Dec(a, "balance"));
    }

    /// <summary>Locations Bar and Store; Tusker in bottles (crates of 24) and Kenya Cane in ml (bottles of 750).</summary>
    private static async Task<(Guid Bar, Guid Store, Guid Tusker, Guid Cane)> Stock(HttpClient admin)
    {
        var bar = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Bar", active = true })));
        var store = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Store", active = true })));
        var tusker = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/items", new
        {
            name = "Tusker", category = "Beer", baseUnit = "Bottle", packs = new[] { new { name = "Crate", factor = 24 } }, active = true,
            reorderLevels = new Dictionary<Guid, decimal?> { [bar] = 48 },
        })));
        var cane = Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/items", new
        {
            name = "Kenya Cane", category = "Spirits", baseUnit = "Ml", packs = new[] { new { name = "bottle", factor = 750 } }, active = true,
        })));
        return (bar, store, tusker, cane);
    }

    private static async Task<JsonElement> Deliver(HttpClient client, Guid supplier, string invoice, Guid location, string payment, params (Guid Item, string Unit, decimal Quantity, decimal Cost)[] lines) =>
        await Server.Json(client.PostAsJsonAsync("/api/admin/deliveries", new
        {
            supplierId = supplier, invoiceNumber = invoice, locationId = location, payment, paymentReference = payment == "Mpesa" ? "QAB1234567" : null,
            lines = lines.Select(l => new { stockItemId = l.Item, unit = l.Unit, quantity = l.Quantity, unitCost = l.Cost }),
        }));

    private static async Task<Guid> Supplier(HttpClient admin, string name = "Kenya Breweries") =>
        Id(await Server.Json(admin.PostAsJsonAsync("/api/admin/suppliers", new { name, phone = "0711 222333", kraPin = "p051", notes = "", active = true })));

    /// <summary>A supervisor signed in to the admin site, whose role needs approval for the given keys.</summary>
    private static async Task<HttpClient> Supervisor(Server server, HttpClient admin, params string[] needsApproval)
    {
        var grid = await Server.Json(admin.GetAsync("/api/admin/permissions"));
        var role = Id(Named(grid.GetProperty("roles"), "supervisor", "systemKey"));
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/permissions", new
        {
            version = grid.GetProperty("version").GetString(),
            changes = needsApproval.Select(key => new { roleId = role, permissionKey = key, value = "NeedsApproval" }),
        }));
        var saved = await Server.Json(admin.PostAsJsonAsync("/api/admin/staff", new { name = "Otieno Ouma", roleId = role, startingPin = "4711", adminPassword = "otieno-pass-2026" }));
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
        var (standard, price2) = (Id(Named(menu.GetProperty("priceLists"), "Standard")), Id(Named(menu.GetProperty("priceLists"), "Price 2")));
        var beers = Named(menu.GetProperty("categories"), "Beers");
        var tusker = Named(menu.GetProperty("items"), "Tusker");

        Assert.Equal("name_invalid", await Code(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "B" })));
        Assert.Equal("default_price_required", await Code(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [standard] = null })));
        var set = await Server.Json(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [standard] = 320m, [price2] = 250m }));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{ids["Tusker"]}", new
        {
            name = "Tusker Lager", shortName = "Tusker", categoryId = Id(beers), vatRate = 16m, active = true, erpItemCode = "T-500",
            groupIds = Array.Empty<Guid>(), rowVersion = tusker.GetProperty("rowVersion").GetInt64() + 1,
        }));
        var log = await Server.Json(admin.GetAsync($"/api/admin/menu/price-log?itemId={ids["Tusker"]}"));

        Assert.Equal(2, set.GetProperty("prices").GetInt32());
        Assert.Equal(["Price 2 ·250", "Standard ·300", "Standard 300·320"], log.EnumerateArray().Reverse().Select(r =>
            $"{r.GetProperty("priceListName")} {Amount(r.GetProperty("oldPrice"))}·{Amount(r.GetProperty("newPrice"))}").OrderBy(t => t[0]));
        Assert.All(log.EnumerateArray(), r => Assert.Equal(("Tusker Lager", "Akinyi Odhiambo", "Admin site"),
            (r.GetProperty("itemName").GetString(), r.GetProperty("changedBy").GetString(), r.GetProperty("where").GetString())));
        Assert.Equal("stale", await Code(admin.PutAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}", new { name = "Beer", rowVersion = 7 }), HttpStatusCode.Conflict));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}", new { name = "Beers & Ciders", rowVersion = beers.GetProperty("rowVersion").GetInt64() }));

        var group = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/groups", new
        {
            name = "Mixers", minSelect = 0, maxSelect = 2, sortOrder = 1, active = true,
            options = new[] { new { id = (Guid?)null, name = "Soda", sortOrder = 1 }, new { id = (Guid?)null, name = "Tonic", sortOrder = 2 } },
            categoryIds = new[] { Id(beers) }, itemIds = Array.Empty<Guid>(),
        }));
        var mixers = Named((await Menu(admin)).GetProperty("groups"), "Mixers");
        var soda = Id(mixers.GetProperty("options")[0]);
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/groups/{Id(group)}", new
        {
            name = "Mixers", minSelect = 0, maxSelect = 1, sortOrder = 1, active = true, options = new[] { new { id = (Guid?)soda, name = "Soda water", sortOrder = 1 } },
            categoryIds = new[] { Id(beers) }, itemIds = new[] { ids["Tusker"] }, rowVersion = mixers.GetProperty("rowVersion").GetInt64(),
        }));
        mixers = Named((await Menu(admin)).GetProperty("groups"), "Mixers");
        var addOns = await Server.Json(admin.PutAsJsonAsync($"/api/admin/menu/groups/{Id(group)}/prices",
            new { addOns = new Dictionary<Guid, decimal> { [soda] = 20m }, rowVersion = mixers.GetProperty("rowVersion").GetInt64() }));
        Assert.Equal(1, addOns.GetProperty("prices").GetInt32());
        Assert.Equal(["Soda water True", "Tonic False"], mixers.GetProperty("options").EnumerateArray().Select(o => $"{o.GetProperty("name")} {o.GetProperty("active")}"));

        var terrace = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/price-lists", new { name = "Terrace" }));
        Assert.Equal("default_price_required", await Code(admin.PostAsync($"/api/admin/menu/price-lists/{Id(terrace)}/make-default", null)));
        foreach (var item in (await Menu(admin)).GetProperty("items").EnumerateArray())
            await Server.Ok(SetPrices(admin, Id(item), item.GetProperty("rowVersion").GetInt64(), new() { [Id(terrace)] = 400m }));
        await Server.Ok(admin.PostAsync($"/api/admin/menu/price-lists/{Id(terrace)}/make-default", null));
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/price-lists/{price2}", new { name = "Happy Hour", active = true, rowVersion = Named(menu.GetProperty("priceLists"), "Price 2").GetProperty("rowVersion").GetInt64() }));

        await Server.Ok(admin.PostAsJsonAsync("/api/admin/menu/categories/reorder", new { ids = new[] { Id(food), Id(beers) } }));
        beers = Named((await Menu(admin)).GetProperty("categories"), "Beers & Ciders");
        var off = await Server.Json(admin.PostAsJsonAsync($"/api/admin/menu/categories/{Id(beers)}/deactivate",
            new { includeItems = true, rowVersion = beers.GetProperty("rowVersion").GetInt64() }));
        menu = await Menu(admin);

        Assert.Equal(2, off.GetProperty("affected").GetInt32());
        Assert.Equal(["Food", "Beers & Ciders"], menu.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal(["Terrace True", "Happy Hour False", "Standard False"], menu.GetProperty("priceLists").EnumerateArray().Select(l => $"{l.GetProperty("name")} {l.GetProperty("isDefault")}"));
        Assert.All(menu.GetProperty("items").EnumerateArray(), i => Assert.False(i.GetProperty("active").GetBoolean()));
        var lager = Named(menu.GetProperty("items"), "Tusker Lager");
        Assert.Equal((16m, "T-500", Id(group)), (Dec(lager, "vatRate"), lager.GetProperty("erpItemCode").GetString(), lager.GetProperty("ownGroupIds")[0].GetGuid()));
    }

    [Fact]
    public async Task An_item_image_is_uploaded_as_png_or_jpeg_served_from_files_and_removed()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var ids = await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Enumerable.Range(0, 64).Select(i => (byte)i)];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, .. Enumerable.Range(0, 64).Select(i => (byte)i)];
        Task<HttpResponseMessage> Upload(Guid item, byte[] bytes, string name) =>
            admin.PostAsync($"/api/admin/menu/items/{item}/image", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } });

        var tusker = await Server.Json(Upload(ids["Tusker"], png, "tusker.png"));
        var pilsner = await Server.Json(Upload(ids["Pilsner"], jpeg, "pilsner.jpg"));
        var served = await server.CreateClient().GetAsync($"/files/{Id(tusker, "imageFileId")}");
        var refused = await Code(Upload(ids["Pilsner"], Encoding.ASCII.GetBytes("GIF89a and more bytes"), "pilsner.gif"));
        var removed = await Server.Json(admin.DeleteAsync($"/api/admin/menu/items/{ids["Tusker"]}/image"));
        var items = (await Menu(admin)).GetProperty("items");

        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        Assert.Equal("file_type", refused);
        Assert.Equal(JsonValueKind.Null, removed.GetProperty("imageFileId").ValueKind);
        Assert.Equal(JsonValueKind.Null, Named(items, "Tusker").GetProperty("imageFileId").ValueKind);
        Assert.Equal(Id(pilsner, "imageFileId"), Id(Named(items, "Pilsner"), "imageFileId"));
    }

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
        var template = await (await Server.Ok(admin.GetAsync("/api/admin/menu/import/template"))).Content.ReadAsByteArrayAsync();
        var csv = Encoding.UTF8.GetBytes("Category,Item Name,Price,Price 2,VAT\nBeers,Tusker,320,280,16\nSpirits,Kenya Cane,600,,\nSpirits,Gilbeys,abc,,\nBeers,Pilsner,280,,\n");

        var preview = await Server.Json(Import(admin, "preview", csv, "menu.csv"));
        var refused = await Code(Import(admin, "apply", csv, "menu.csv"));
        var skipped = Encoding.UTF8.GetString(await (await Server.Ok(Import(admin, "skipped", csv, "menu.csv"))).Content.ReadAsByteArrayAsync());
        var applied = await Server.Json(Import(admin, "apply", csv, "menu.csv", new { skipErrors = true }));
        var export = await (await Server.Ok(admin.GetAsync("/api/admin/menu/export.csv"))).Content.ReadAsByteArrayAsync();
        var again = await Server.Json(Import(admin, "preview", export, "menu.csv"));

        Assert.Equal(["Updated", "New", "Error", "Unchanged"], preview.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()));
        Assert.Equal(["Price: Standard 300→320", "Price: Price 2 →280", "VAT rate Business default→16%"], preview.GetProperty("rows")[0].GetProperty("changes").EnumerateArray()
            .Select(c => $"{c.GetProperty("field")} {c.GetProperty("old").GetString()}→{c.GetProperty("new")}").OrderBy(c => !c.StartsWith("Price: S")).ThenBy(c => c));
        Assert.Equal(["Spirits"], preview.GetProperty("newCategories").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal((1, 1, 1, 1, 3), (preview.GetProperty("new").GetInt32(), preview.GetProperty("updated").GetInt32(), preview.GetProperty("unchanged").GetInt32(),
            preview.GetProperty("errors").GetInt32(), preview.GetProperty("priceChanges").GetInt32()));
        Assert.Equal("import_errors", refused);
        Assert.EndsWith("Spirits,Gilbeys,abc,,,\"The Standard price \"\"abc\"\" is not a number.\"\r\n", skipped);
        Assert.Equal((1, 1, 1), (applied.GetProperty("new").GetInt32(), applied.GetProperty("updated").GetInt32(), applied.GetProperty("skipped").GetInt32()));
        Assert.Equal(3, again.GetProperty("unchanged").GetInt32());
        Assert.Equal(again.GetProperty("rows").GetArrayLength(), again.GetProperty("unchanged").GetInt32());
        Assert.Equal(2, (await Server.Json(Import(admin, "preview", template, "template.csv"))).GetProperty("new").GetInt32());

        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Menu");
        string[][] cells = [["category", "name", "standard", "active"], ["Beers", "tusker", "330", "yes"], ["Food", "Chips", "200", "yes"], ["Beers", "Pilsner", "", "no"]];
        for (var r = 0; r < cells.Length; r++) for (var c = 0; c < cells[r].Length; c++) sheet.Cell(r + 1, c + 1).Value = cells[r][c];
        using var file = new MemoryStream();
        book.SaveAs(file);
        var xlsx = await Server.Json(Import(admin, "preview", file.ToArray(), "menu.xlsx"));
        var done = await Server.Json(Import(admin, "apply", file.ToArray(), "menu.xlsx"));
        var items = (await Menu(admin)).GetProperty("items");

        Assert.Equal(["Updated Tusker Price: Standard", "New Chips Price: Standard", "Updated Pilsner Active"], xlsx.GetProperty("rows").EnumerateArray()
            .Select(r => $"{r.GetProperty("status")} {r.GetProperty("name")} {string.Join(",", r.GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("field").GetString()))}"));
        Assert.Equal((1, 2), (done.GetProperty("new").GetInt32(), done.GetProperty("updated").GetInt32()));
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
        var data = new SambaPosData(
            [new(1, "Tusker", "Beers"), new(2, "Chips", "Food"), new(3, "Soda", "Soft drinks")],
            [new(10, 1, "Bottle"), new(11, 1, "Can"), new(20, 2, "Normal"), new(30, 3, "Normal")],
            [new(10, "", 300m), new(10, "Happy", 250m), new(11, "", 280m), new(20, "", 200m)],
            [new(1, "Sauce", 0, 0)], [new(1, 1, "Ketchup", 0m), new(2, 1, "Chilli", 20m)], [new(1, null, "Food")],
            [new(1, "T1"), new(2, "T2")], [new(1, "Wanjiru Achieng", "Waiter"), new(2, "Kamau Njoroge", "Cashier"), new(3, "Boss", "Admin")], [], []);
        var samba = server.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddScoped<ISambaPosSource>(_ => new SambaSource(data))));
        var admin = samba.CreateClient();
        await Server.Ok(admin.PostAsJsonAsync("/api/admin/login", new { userName = "akinyi", password = "tusker-baridi-2026" }));
        var request = new { connection = new { server = "POS-SERVER\\SQLEXPRESS", database = "SambaPOS5", windowsLogin = true, user = "", password = "" }, options = new { } };

        var test = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/test", request.connection));
        var preview = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/preview", request));
        var applied = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/apply", request));
        var again = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/import/sambapos/apply", request));
        var menu = await Menu(admin);
        var chips = Named(menu.GetProperty("items"), "Chips");

        Assert.Equal("Connected to SambaPOS5: 3 menu items.", test.GetProperty("version").GetString());
        Assert.Equal(["Tusker Bottle", "Tusker Can", "Chips"], preview.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        Assert.Equal(["Standard", "Happy"], preview.GetProperty("priceLists").EnumerateArray().Select(i => i.GetString()));
        Assert.Contains("Soda: no Standard price; skipped.", preview.GetProperty("problems").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(["waiter New", "cashier New", "supervisor New"], preview.GetProperty("users").EnumerateArray().Select(u => $"{u.GetProperty("role")} {u.GetProperty("status")}"));
        Assert.Equal(3, applied.GetProperty("people").GetArrayLength());
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(applied.GetProperty("pinSheetPdf").GetString()!)));
        Assert.StartsWith("SambaPOS import: 0 items, 0 categories, 0 price lists, 0 modifier groups, 0 tables, 0 people", again.GetProperty("summary").GetString());
        Assert.Equal(250m, Named(menu.GetProperty("items"), "Tusker Bottle").GetProperty("prices").GetProperty(Id(Named(menu.GetProperty("priceLists"), "Happy")).ToString()).GetDecimal());
        Assert.Equal(Id(Named(menu.GetProperty("groups"), "Sauce")), chips.GetProperty("inheritedGroupIds")[0].GetGuid());
        Assert.Equal(["T1", "T2"], (await Server.Json(admin.GetAsync("/api/admin/tables"))).GetRawText().Split('"').Where(t => t is "T1" or "T2").Distinct());
    }

    [Fact]
    public async Task The_till_menu_has_the_terminals_price_list_else_the_default_only_active_priced_items_and_a_version_that_follows_changes()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var ids = await Items(admin, "Beers", ("Tusker", 300m), ("Pilsner", 280m), ("Guinness", null));
        await Items(admin, "Food", ("Chips", null));
        var menu = await Menu(admin);
        var price2 = Id(Named(menu.GetProperty("priceLists"), "Price 2"));
        var tusker = Named(menu.GetProperty("items"), "Tusker");
        await Server.Ok(SetPrices(admin, ids["Tusker"], tusker.GetProperty("rowVersion").GetInt64(), new() { [price2] = 250m }));
        var (till, terminal) = await server.Pair(admin, "Bar till");

        var before = await Server.Json(till.GetAsync("/api/pos/menu"));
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
        static string Sold(JsonElement m) => string.Join(", ", m.GetProperty("categories").EnumerateArray()
            .SelectMany(c => c.GetProperty("items").EnumerateArray().Select(i => $"{c.GetProperty("name")}/{i.GetProperty("name")} {Amount(i.GetProperty("price"))}")));

        Assert.Equal("Standard: Beers/Tusker 300, Beers/Pilsner 280", $"{before.GetProperty("priceListName")}: {Sold(before)}");
        Assert.Equal("Price 2: Beers/Tusker 250, Beers/Pilsner 280", $"{happy.GetProperty("priceListName")}: {Sold(happy)}");
        Assert.Equal("Beers/Tusker 250", Sold(after));
        Assert.Equal(happy.GetProperty("menuVersion").GetString(), same.GetProperty("menuVersion").GetString());
        Assert.Equal(3, new[] { before, happy, after }.Select(m => m.GetProperty("menuVersion").GetString()).Distinct().Count());
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/pos/menu")).StatusCode);
    }
}
