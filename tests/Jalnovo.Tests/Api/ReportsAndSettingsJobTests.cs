/*
 * End-to-end tests that drive the API over HTTP and check report figures, exports and prints,
 * ticket detail, settings, logo handling, receipt previews, training terminals and file serving.
 * MadeDay builds one trading day through the same calls the tills and admin site use, and
 * ReportJobTests reads every figure back from that single shared state. SetUpServer gives a
 * freshly set-up server to SettingsJobTests, whose tests share it and so avoid depending on each
 * other's leftovers. Calls holds the request, approval, staff, row-flattening and error-reading
 * helpers both test classes use, and Printed polls the printer output folder for slip text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using UglyToad.PdfPig;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Reports;
using static Jalnovo.Tests.Api.Server;
using static Jalnovo.Tests.Api.Calls;

namespace Jalnovo.Tests.Api;

/// <summary>Calls shared by the report and settings job tests: a write with an optional approval token,
/// a person in any role, and a report's rows as "cell|cell|..." lines.</summary>
internal static class Calls
{
    /// <summary>
    /// Posts by default; a missing body is sent as an empty JSON object rather than no content, so
    /// endpoints that bind a body still get one.
    /// </summary>
    public static Task<JsonElement> Send(HttpClient c, string url, object? body = null, string? approval = null, HttpMethod? method = null)
    {
        // The approval token travels only as a header on this one request, so each approved action
        // needs its own Approval call made beforehand.
        var request = new HttpRequestMessage(method ?? HttpMethod.Post, url) { Content = JsonContent.Create(body ?? new { }) };
        if (approval is not null) request.Headers.Add("X-Approval-Token", approval);
        // The response is handed to Server's Json helper, which the tests use as the one place a
        // reply becomes a JsonElement.
        return Json(c.SendAsync(request));
    }

    /// <summary>A supervisor's PIN handed to the asker's session for one permission.</summary>
    public static async Task<string> Approval(HttpClient asker, string key) =>
        (await Send(asker, "/api/auth/approve", new { pin = "2580", permissionKey = key })).GetProperty("approvalToken").GetString()!;

    /// <summary>Like <see cref="Server.Staff"/>, with the admin-site password a supervisor's role asks for.</summary>
    public static async Task<Guid> Person(HttpClient admin, string name, string role, string pin, string password = "")
    {
        // The role id is looked up by its system key in the permissions grid on every call; First
        // throws if no role has that key.
        var grid = await Json(admin.GetAsync("/api/admin/permissions"));
        var roleId = grid.GetProperty("roles").EnumerateArray().First(r => r.GetProperty("systemKey").GetString() == role).GetProperty("id").GetGuid();
        // The admin password is only meaningful for roles that reach the admin site; the default
        // empty string is sent as-is for waiters and cashiers.
        return (await Send(admin, "/api/admin/staff", new { name, roleId, startingPin = pin, adminPassword = password }))
            .GetProperty("member").GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Flattens a report result into the order a reader sees it: report notes first, then for each
    /// table every group's rows, its subtotal and its footer, then the table's totals and footer.
    /// </summary>
    public static List<string> Lines(JsonElement result)
    {
        // Cells join with '|'. Numbers use "0.##" in the invariant culture, so 150.00 becomes
        // "150" and 37.90 becomes "37.9", and null cells become empty, which is why expected lines
        // contain runs like "||".
        static string Row(JsonElement row) => string.Join("|", row.GetProperty("cells").EnumerateArray().Select(c => c.ValueKind switch
        {
            JsonValueKind.Number => c.GetDecimal().ToString("0.##", CultureInfo.InvariantCulture),
            JsonValueKind.Null => "",
            _ => c.ToString(),
        }));
        // GetProperty throws when the property is absent, so notes and footer must always be
        // present; only a null or non-array value yields no lines.
        static IEnumerable<string> Texts(JsonElement e, string name) =>
            e.GetProperty(name).ValueKind == JsonValueKind.Array ? e.GetProperty(name).EnumerateArray().Select(t => t.GetString()!) : [];
        var lines = Texts(result, "notes").ToList();
        foreach (var table in result.GetProperty("tables").EnumerateArray())
        {
            foreach (var g in table.GetProperty("groups").EnumerateArray())
            {
                lines.AddRange(g.GetProperty("rows").EnumerateArray().Select(Row));
                // A group's subtotal and a table's totals are added only when they are JSON
                // objects, so reports without them add no empty line.
                if (g.GetProperty("subtotal").ValueKind == JsonValueKind.Object) lines.Add(Row(g.GetProperty("subtotal")));
                lines.AddRange(Texts(g, "footer"));
            }
            if (table.GetProperty("totals").ValueKind == JsonValueKind.Object) lines.Add(Row(table.GetProperty("totals")));
            lines.AddRange(Texts(table, "footer"));
        }
        return lines;
    }

    /// <summary>
    /// Asserts the status first, then reduces the problem body to one comparable string: validation
    /// errors give their field names comma-joined in the order the server wrote them, otherwise a
    /// string "code", otherwise the "error" message.
    /// </summary>
    public static async Task<string> Problem(Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        var response = await call;
        Assert.Equal(status, response.StatusCode);
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        return problem.TryGetProperty("errors", out var errors) ? string.Join(",", errors.EnumerateObject().Select(e => e.Name))
            : problem.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString()! : problem.GetProperty("error").GetString()!;
    }
}

/// <summary>One trading day made through the API, as the tills and the admin site make it: KBL delivers 2 crates of
/// Tusker (3,600 a crate) and 12 Guinness (200) on credit; Otieno (waiter) sells #1001 (2 Tusker at 300 and Chips at
/// 200) and #1002 (Guinness at 350 and a Tusker, voided unpoured with the owner's approval); Kamau (supervisor) changes
/// the Chips to 150 and Wanjiru (cashier) gives 50 off #1001, both approved by the owner; Wanjiru takes 700 cash and
/// 350 M-Pesa on a 1,000 float, pays out 100 for ice and counts 1,550; Kamau counts 45 Tusker where 46 are expected;
/// the owner pays KBL 5,000, puts Tusker at 320 on the menu and its reorder level at 50.</summary>
public sealed class MadeDay : IAsyncLifetime
{
    /// <summary>
    /// Each fixture owns its own server, so the day's figures are not mixed with the SetUpServer
    /// state.
    /// </summary>
    public readonly Server Server = new();
    public HttpClient Admin = null!, Till = null!;
    /// <summary>
    /// Ticket1 and Ticket2 are the tickets numbered 1001 and 1002 in the reports; Period is the
    /// trading day opened here and is the only period the report period test expects to resolve.
    /// </summary>
    public Guid Ticket1, Ticket2, Printer, Period;

    /// <summary>
    /// Every step depends on the ones before it (stock before deliveries, pairing before sign-in,
    /// an open day and shift before tickets, sending before voiding, locking before repricing), so
    /// reordering changes or breaks the figures the report tests assert.
    /// </summary>
    public async Task InitializeAsync()
    {
        var admin = Admin = await Server.SetUp();
        var menu = await Json(admin.GetAsync("/api/admin/menu"));
        var standard = menu.GetProperty("priceLists").EnumerateArray().First(l => l.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        // Each call makes its own category, so every menu item sits in a separate category; the
        // price is then set on the default price list with the row version the create call
        // returned.
        async Task<Guid> Item(string name, string category, decimal price)
        {
            var categoryId = (await Send(admin, "/api/admin/menu/categories", new { name = category })).GetProperty("id").GetGuid();
            var item = await Send(admin, "/api/admin/menu/items", new { name, shortName = name, categoryId, vatRate = (decimal?)null, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() });
            var id = item.GetProperty("id").GetGuid();
            await Send(admin, $"/api/admin/menu/items/{id}/prices", new { prices = new Dictionary<Guid, decimal> { [standard] = price }, allowZero = false, rowVersion = item.GetProperty("rowVersion").GetInt64() }, method: HttpMethod.Put);
            return id;
        }
        var tusker = await Item("Tusker", "Beer", 300);
        var guinness = await Item("Guinness", "Stout", 350);
        var chips = await Item("Chips", "Food", 200);

        var bar = (await Send(admin, "/api/admin/stock/locations", new { name = "Bar", active = true })).GetProperty("id").GetGuid();
        // Reorder levels are keyed by location, and only the bar gets one; a null reorder means no
        // level is set.
        object StockItem(string name, object[] packs, decimal? reorder = null) => new { name, category = "Beer", baseUnit = "Bottle", packs, active = true, reorderLevels = new Dictionary<Guid, decimal?> { [bar] = reorder } };
        // A crate is 24 bottles, so the delivery below costs 3,600 / 24 = 150 a bottle, the unit
        // cost later seen in stock on hand and variance.
        var tuskerStock = (await Send(admin, "/api/admin/stock/items", StockItem("Tusker 500ml", [new { name = "Crate", factor = 24 }]))).GetProperty("id").GetGuid();
        var guinnessStock = (await Send(admin, "/api/admin/stock/items", StockItem("Guinness 500ml", []))).GetProperty("id").GetGuid();
        // One bottle per menu item sold links sales to stock; Chips gets no recipe, which is why
        // it shows "No recipe" and no cost in sales by item.
        await Send(admin, $"/api/admin/stock/recipes/{tusker}", new { lines = new[] { new { stockItemId = tuskerStock, quantity = 1, unit = "Bottle" } } }, method: HttpMethod.Put);
        await Send(admin, $"/api/admin/stock/recipes/{guinness}", new { lines = new[] { new { stockItemId = guinnessStock, quantity = 1, unit = "Bottle" } } }, method: HttpMethod.Put);
        var kbl = (await Send(admin, "/api/admin/suppliers", new { name = "KBL", phone = "0711 000000", kraPin = "P051", notes = "", active = true })).GetProperty("id").GetGuid();
        // 2 crates × 3,600 + 12 bottles × 200 = 9,600 owed to the supplier, the figure the
        // purchases report shows before the 5,000 payment.
        await Send(admin, "/api/admin/deliveries", new
        {
            supplierId = kbl, invoiceNumber = "INV-1", locationId = bar, payment = "OnCredit",
            lines = new[] { new { stockItemId = tuskerStock, unit = "Crate", quantity = 2m, unitCost = 3600m }, new { stockItemId = guinnessStock, unit = "Bottle", quantity = 12m, unitCost = 200m } },
        });

        // The printer is set as both dispense and receipt printer of the paired till, and its Id
        // is kept for the report print tests.
        Printer = (await Send(admin, "/api/admin/printers", new { name = "Bar printer", connectionMode = "Network9100", address = "127.0.0.1:9100", paperWidthMm = 80, cutAfterSlip = true, openDrawerOnReceipt = false, active = true })).GetProperty("id").GetGuid();
        (Till, var terminal) = await Server.Pair(admin, "Bar till");
        var row = (await Json(admin.GetAsync("/api/admin/terminals"))).EnumerateArray().First(t => t.GetProperty("id").GetGuid() == terminal);
        // The terminal update needs the row version from the terminals list, so the list is read
        // first.
        await Send(admin, $"/api/admin/terminals/{terminal}", new { name = "Bar till", dispensePrinterId = Printer, receiptPrinterId = Printer, active = true, rowVersion = row.GetProperty("rowVersion").GetInt64() }, method: HttpMethod.Put);
        await Person(admin, "Otieno", "waiter", "1357");
        await Person(admin, "Wanjiru", "cashier", "2468");
        await Person(admin, "Kamau", "supervisor", "4826", "kamau-stock-2026");

        // PIN 2580 is the owner's; the owner opens the trading day, and the same PIN signs
        // approvals in Approval.
        Period = (await Send(await Server.SignIn(Till, "2580"), "/api/day/open")).GetProperty("id").GetGuid();
        // The cashier opens the shift with a float of 1,000, the opening figure in the
        // expected-cash sum.
        var shift = await Send(await Server.SignIn(Till, "2468"), "/api/pos/shifts", new { @float = new { total = 1000 } });
        var waiter = await Server.SignIn(Till, "1357");
        var t1 = await Send(waiter, "/api/pos/tickets", new { customerName = "Ouma", lines = new[] { new { menuItemId = tusker, quantity = 2 }, new { menuItemId = chips, quantity = 1 } } });
        var t2 = await Send(waiter, "/api/pos/tickets", new { customerName = "Achieng", lines = new[] { new { menuItemId = guinness, quantity = 1 }, new { menuItemId = tusker, quantity = 1 } } });
        // Line ids are taken from the create response, so later calls can address the Tusker and
        // Chips lines by name.
        Guid Line(JsonElement t, string name) => t.GetProperty("lines").EnumerateArray().First(l => l.GetProperty("name").GetString() == name).GetProperty("id").GetGuid();
        Ticket1 = t1.GetProperty("id").GetGuid(); Ticket2 = t2.GetProperty("id").GetGuid();
        await Send(waiter, $"/api/pos/tickets/{Ticket1}/send");
        await Send(waiter, $"/api/pos/tickets/{Ticket2}/send");
        // The waiter's session asks for an order.void approval, then voids the unpoured Tusker,
        // leaving ticket 1002 at 350 and Tusker stock untouched.
        await Send(waiter, $"/api/pos/tickets/{Ticket2}/lines/{Line(t2, "Tusker")}/void", new { quantity = 1, reason = "Wrong item", wasPoured = false }, await Approval(waiter, "order.void"));

        var supervisor = await Server.SignIn(Till, "4826");
        // The ticket is locked by the supervisor before repricing and locked again by the cashier
        // before the discount and payments, each lock taken by the session that acts next.
        await Send(supervisor, $"/api/pos/tickets/{Ticket1}/lock");
        await Send(supervisor, $"/api/pos/tickets/{Ticket1}/lines/{Line(t1, "Chips")}/price", new { quantity = 1, newUnitPrice = 150, reason = "Happy hour" }, await Approval(supervisor, "order.change_price"));
        var cashier = await Server.SignIn(Till, "2468");
        await Send(cashier, $"/api/pos/tickets/{Ticket1}/lock");
        await Send(cashier, $"/api/pos/tickets/{Ticket1}/discount", new { kind = "Amount", value = 50, reason = "Regular customer" }, await Approval(cashier, "order.discount"));
        await Send(cashier, $"/api/pos/tickets/{Ticket1}/print-bill");
        // Ticket 1001: 2 × 300 + 150 − 50 = 700, paid in cash with 1,000 tendered.
        await Send(cashier, $"/api/pos/tickets/{Ticket1}/payments", new { type = "Cash", amount = 700, tendered = 1000 });
        await Send(cashier, $"/api/pos/tickets/{Ticket1}/settle");
        await Send(cashier, $"/api/pos/tickets/{Ticket2}/lock");
        await Send(cashier, $"/api/pos/tickets/{Ticket2}/payments", new { type = "Mpesa", amount = 350, mpesaCode = "SLK4H7QW2P" });
        await Send(cashier, $"/api/pos/tickets/{Ticket2}/settle");
        var shiftId = shift.GetProperty("id").GetGuid();
        // The pay-out uses the first category the shift response lists; the daily summary later
        // reports it as Supplies.
        var supplies = shift.GetProperty("categories")[0].GetProperty("id").GetGuid();
        await Send(cashier, $"/api/pos/shifts/{shiftId}/pay-out", new { amount = 100, categoryId = supplies, note = "Ice" }, await Approval(cashier, "cash.expense"));
        // Expected cash is 1,000 float + 700 cash − 100 pay-out = 1,600, so counting 1,550 leaves
        // the −50 difference the payments report shows.
        await Send(cashier, $"/api/pos/shifts/{shiftId}/count", new { count = new { total = 1550 } });

        supervisor = await Server.SignIn(Till, "4826");
        // Stock was 48 Tusker bottles, less 2 sold and none for the unpoured void, so 46 are
        // expected; 1 crate and 21 bottles enters 45, a variance of −1 bottle worth −150. Guinness
        // is 12 − 1 = 11 with no variance.
        var count = (await Send(supervisor, "/api/admin/stock-counts", new { locationId = bar, kind = "Full", isOpening = false })).GetProperty("id").GetGuid();
        await Send(supervisor, $"/api/admin/stock-counts/{count}/lines", new
        {
            lines = new object[] { new { stockItemId = tuskerStock, entered = new { crate = 1, bottle = 21 } }, new { stockItemId = guinnessStock, entered = new { bottle = 11 } } },
        }, method: HttpMethod.Put);
        await Send(supervisor, $"/api/admin/stock-counts/{count}/submit");
        // The supervisor submits the count and the admin approves it; the approval is what the
        // variance and stock-on-hand reports are expected to reflect.
        await Send(admin, $"/api/admin/stock-counts/{count}/approve");
        await Send(admin, "/api/admin/money/supplier-payments", new { supplierId = kbl, amount = 5000, paidFrom = "Bank", reference = "TRX-9" });
        var listed = (await Json(admin.GetAsync("/api/admin/menu"))).GetProperty("items").EnumerateArray().First(i => i.GetProperty("id").GetGuid() == tusker);
        // The menu is read again for a fresh row version, since the earlier price set changed it.
        await Send(admin, $"/api/admin/menu/items/{tusker}/prices", new { prices = new Dictionary<Guid, decimal> { [standard] = 320 }, allowZero = false, rowVersion = listed.GetProperty("rowVersion").GetInt64() }, method: HttpMethod.Put);
        // Setting the reorder level to 50 puts the 45 counted bottles below it, giving the "Below
        // reorder" status.
        await Send(admin, $"/api/admin/stock/items/{tuskerStock}", StockItem("Tusker 500ml", [new { name = "Crate", factor = 24 }], 50), method: HttpMethod.Put);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>
/// Every test here only reads the day MadeDay built, apart from the prints, so the tests can share
/// the fixture without changing each other's figures.
/// </summary>
public sealed class ReportJobTests(MadeDay day) : IClassFixture<MadeDay>
{
    /// <summary>
    /// Filters default to an empty body through Send, which runs a report unfiltered.
    /// </summary>
    private Task<JsonElement> Run(string key, object? filters = null) => Send(day.Admin, $"/api/admin/reports/{key}/run", filters);

    [Fact]
    public async Task The_fifteen_reports_give_the_made_days_figures()
    {
        var list = await Json(day.Admin.GetAsync("/api/admin/reports"));
        var options = await Json(day.Admin.GetAsync("/api/admin/reports/options"));
        Assert.Equal(15, list.GetArrayLength());
        // Four users: the owner plus the waiter, cashier and supervisor added in MadeDay.
        Assert.Equal(4, options.GetProperty("users").GetArrayLength());
        Assert.Equal(day.Period, options.GetProperty("periods")[0].GetProperty("id").GetGuid());

        var r = new Dictionary<string, List<string>>();
        // Every listed report is run unfiltered and flattened with Lines, keyed by its report key.
        foreach (var key in list.EnumerateArray().Select(k => k.GetProperty("key").GetString()!)) r[key] = Lines(await Run(key));

        Assert.Contains("Tickets 2 · Gifts 0 (KSh 0) · Voids 1 (KSh 300) · Discounts KSh 50", r["sales-by-user"]);
        // Chips at 150 carries 150 / 750 of the 50 discount, 10, leaving 140.
        Assert.Contains(r["sales-by-user"], l => l.StartsWith("1001|") && l.EndsWith("|Chips|1|140"));       // 50 off 750, shared by value
        Assert.Contains("Total|||4|1050", r["sales-by-user"]);
        // Tusker takes 600 / 750 × 50 = 40 of the discount; 560 including VAT is 482.76 net and
        // 77.24 VAT at 16%, cost 2 × 150 = 300, profit 182.76, margin 182.76 / 482.76 ≈ 37.9%.
        Assert.Contains("Tusker|2|600|40|482.76|77.24|300|182.76|37.9|0|1", r["sales-by-item"]);
        Assert.Contains("Chips|1|150|10|120.69|19.31|No recipe|||0|0", r["sales-by-item"]);
        // Totals sum profit only over items with a recipe: 182.76 for Tusker plus 301.72 − 200 =
        // 101.72 for Guinness gives 284.48, a margin of 284.48 / 784.48 ≈ 36.3%.
        Assert.Contains("Total|4|1100|50|905.17|144.83|500|284.48|36.3|0|1", r["sales-by-item"]);
        Assert.Contains(r["payments"], l => l.StartsWith("Wanjiru · Bar till|") && l.EndsWith("|1000|700|350|0|100|0|1600|1550|-50|Open"));
        Assert.Contains(r["payments"], l => l.StartsWith("SLK4H7QW2P|350|1002|Wanjiru|Otieno|"));
        Assert.Contains(r["voids"], l => l.Contains("|Void|1002|Tusker|1|300|Wrong item|Otieno|Akinyi Odhiambo|Bar till|Not poured"));
        Assert.Contains(r["voids"], l => l.Contains("|Price change|1001|Chips: 200 to 150|1|-50|Happy hour|Kamau|Akinyi Odhiambo|"));
        // The owner approved three actions (void, price change, discount); only the void's 300 is
        // counted in the summary amount.
        Assert.Contains("Akinyi Odhiambo|3|300", r["voids"]);
        Assert.Contains(r["price-changes"], l => l.StartsWith("Tusker|Standard|300|320|Akinyi Odhiambo|Admin site|"));
        Assert.Contains(r["price-changes"], l => l.StartsWith("1001|Chips|200|150|1|-50|Kamau|Akinyi Odhiambo|"));
        Assert.Contains("Tusker 500ml|Bar|1 crate 21 bottles|45|bottle|150|6750|50|Below reorder", r["stock-on-hand"]);
        // Stock value is 45 × 150 + 11 × 200 = 6,750 + 2,200 = 8,950.
        Assert.Contains("Total value||||||8950||", r["stock-on-hand"]);
        Assert.Contains("Tusker 500ml|1 crate 22 bottles|1 crate 21 bottles|-1 bottle|-1|-150", r["stock-variance"]);
        Assert.Contains(r["purchases"], l => l.EndsWith("|INV-1|Bar|9600|On credit|"));
        Assert.Contains("Owed at the start KSh 0 + deliveries on credit KSh 9,600 − payments KSh 5,000 = owed at the end KSh 4,600", r["purchases"]);
        Assert.Contains(r["supplier-statement"], l => l.EndsWith("|Payment|Bank · ref TRX-9||5000|4600"));
        Assert.Contains("KBL|4600|0|0|0|4600", r["payables-aging"]);
        // Lines without '|' (notes and footers) are dropped. Gross profit is 905.17 − 500 =
        // 405.17, 44.8% of net sales, and the net for the day is 405.17 − 100 expenses − 150 count
        // variance = 155.17.
        Assert.Equal(["Sales (incl. VAT)|1050", "VAT|144.83", "Net sales|905.17", "Cost of sales|500", "Gross profit (44.8%)|405.17",
            "Expenses|100", "  Supplies|100", "Stock loss and cash differences|150", "  Count variance|150", "Bank charges|0", "Other income|0",
            "Net for the day|155.17"], r["daily-summary"].Where(l => l.Contains('|')));
        Assert.Contains("Total|1050|905.17|144.83", r["vat"]);
        Assert.Contains(r["tickets"], l => l.StartsWith("1001|1|Ouma|Otieno|") && l.EndsWith("|700|50|Cash|Settled|2|0"));
        Assert.Contains("2 tickets||||||1050|50|||3|0", r["tickets"]);
        Assert.Contains(r["users"], l => l.StartsWith("Otieno|Waiter|Bar till|") && l.EndsWith("|2|4|1|0"));
        Assert.Contains(r["users"], l => l.StartsWith("Akinyi Odhiambo|Admin|") && l.EndsWith("|0|0|0|3"));
        Assert.Contains(r["audit"], l => l.Contains("|order.voided|Ticket "));
    }

    [Fact]
    public async Task Filters_narrow_a_report_and_a_wrong_key_period_or_format_is_refused()
    {
        // The supervisor's id comes from the report options, the same list the filter drop-down
        // offers.
        var kamau = (await Json(day.Admin.GetAsync("/api/admin/reports/options"))).GetProperty("users").EnumerateArray().First(u => u.GetProperty("name").GetString() == "Kamau").GetProperty("id").GetGuid();
        var askedByKamau = await Run("voids", new { requesterId = kamau });
        var yesterday = await Run("sales-by-user", new { quick = "Yesterday" });

        Assert.Equal(["Asked by: Kamau"], askedByKamau.GetProperty("filterText").EnumerateArray().Select(f => f.GetString()));
        // Only the supervisor asked for the price change, so just that row survives the requester
        // filter.
        Assert.Equal(["Price change|1|-50"], Lines(askedByKamau).Where(l => l.StartsWith("Price change|")));
        // Yesterday has no trading, so the sales-by-user totals are zero.
        Assert.Contains("Total|||0|0", Lines(yesterday));
        Assert.Equal("not_found", await Problem(day.Admin.PostAsJsonAsync("/api/admin/reports/nope/run", new { }), HttpStatusCode.NotFound));
        // A from date after the to date is a field error on "to".
        Assert.Equal("to", await Problem(day.Admin.PostAsJsonAsync("/api/admin/reports/vat/run", new { from = "2026-01-02", to = "2026-01-01" }), HttpStatusCode.BadRequest));
        // Export accepts only the spreadsheet and text formats; PDF goes through the print
        // endpoint instead.
        Assert.Equal("format", await Problem(day.Admin.PostAsJsonAsync("/api/admin/reports/vat/export?format=pdf", new { }), HttpStatusCode.BadRequest));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(366, true)]
    [InlineData(367, false)]
    public async Task A_report_period_spans_at_most_366_days(int days, bool allowed)
    {
        // ResolvePeriod is called directly with a scoped database, so the bound is checked without
        // a whole report run.
        using var scope = day.Server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IJalnovoDb>();
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Africa/Nairobi");
        // Today is taken in the Nairobi time zone so From and To fall on the same calendar days
        // the service uses.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        // With 0 days From equals To; 366 days back is the widest range allowed and 367 is
        // refused.
        var filters = new ReportFilters { From = today.AddDays(-days), To = today };

        // The task is created once and awaited once in whichever branch runs, so the allowed and
        // refused cases share the same call.
        var resolve = ReportContext.ResolvePeriod(db, filters, zone, DateTimeOffset.UtcNow, default);

        // The only trading period in the range is the one MadeDay opened.
        if (allowed) Assert.Equal([day.Period], (await resolve).PeriodIds);
        else Assert.Equal("Choose at most a year.", (await Assert.ThrowsAsync<FieldErrorsException>(() => resolve)).Errors["to"]);
    }

    [Fact]
    public async Task A_report_exports_as_xlsx_and_csv_and_prints_as_a_pdf_or_on_a_receipt_printer()
    {
        var xlsx = await Ok(day.Admin.PostAsJsonAsync("/api/admin/reports/sales-by-item/export?format=xlsx", new { }));
        var csv = await (await Ok(day.Admin.PostAsJsonAsync("/api/admin/reports/sales-by-item/export?format=csv", new { }))).Content.ReadAsStringAsync();
        var pdf = await Ok(day.Admin.PostAsJsonAsync("/api/admin/reports/payments/print", new { }));
        // Printing to the receipt printer returns before the slip is written, so Printed below
        // polls for it.
        await Ok(day.Admin.PostAsJsonAsync($"/api/admin/reports/sales-by-user/print?target=printer&printerId={day.Printer}", new { }));

        using var book = new XLWorkbook(await xlsx.Content.ReadAsStreamAsync());
        var tusker = book.Worksheet(1).CellsUsed().First(c => c.GetString() == "Tusker").WorksheetRow();
        // Column 5 of the Tusker row holds the 482.76 net figure, one column earlier than in the
        // CSV line, which begins with the category.
        Assert.Equal(482.76, tusker.Cell(5).GetDouble());
        // The file name is the report key, eight digits, a dash and four digits.
        Assert.Matches(@"^sales-by-item-\d{8}-\d{4}\.xlsx$", xlsx.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("Beer,Tusker,2,600,40,482.76,77.24,300,182.76,37.9,0,1", csv);
        using (var doc = PdfDocument.Open(await pdf.Content.ReadAsByteArrayAsync()))
            Assert.Contains("SLK4H7QW2P", doc.GetPage(1).Text);
        // The slip is read from the folder the printer worker writes to, not from the HTTP
        // response.
        var slip = await Printed(day.Server, "Report");
        Assert.Contains("SALES BY USER", slip);
        Assert.Contains("2 x #1001", slip);
        // The VAT report has no receipt layout and is refused for the printer target.
        Assert.Equal("no_receipt", await Problem(day.Admin.PostAsJsonAsync($"/api/admin/reports/vat/print?target=printer&printerId={day.Printer}", new { }), HttpStatusCode.BadRequest));
        // Asking for the printer target without a printer id is refused with a message rather than
        // a code.
        Assert.Equal("Choose a printer.", await Problem(day.Admin.PostAsJsonAsync("/api/admin/reports/sales-by-user/print?target=printer", new { }), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task A_tickets_detail_shows_its_price_change_discount_payment_stock_and_books_and_prints_as_a_pdf()
    {
        var detail = await Json(day.Admin.GetAsync($"/api/admin/tickets/{day.Ticket1}"));
        var pdf = await Ok(day.Admin.GetAsync($"/api/admin/tickets/{day.Ticket1}/pdf"));

        var chips = detail.GetProperty("lines").EnumerateArray().Single(l => l.GetProperty("name").GetString() == "Chips");
        // Chips keeps its original 200 next to the repriced 150, plus its 10 share of the ticket
        // discount.
        Assert.Equal((200m, 150m, 10m), (chips.GetProperty("originalUnitPrice").GetDecimal(), chips.GetProperty("unitPrice").GetDecimal(), chips.GetProperty("discount").GetDecimal()));
        Assert.Equal("Kamau", chips.GetProperty("priceChanges")[0].GetProperty("by").GetString());
        Assert.Equal((700m, 50m), (detail.GetProperty("ticket").GetProperty("total").GetDecimal(), detail.GetProperty("ticket").GetProperty("discount").GetDecimal()));
        // Each payment is rendered as type, amount/tendered and who brought it, here the waiter,
        // although the cashier took it.
        Assert.Equal("Cash 700/1000 Otieno", string.Join(" ", detail.GetProperty("payments").EnumerateArray().Select(p =>
            $"{p.GetProperty("type")} {p.GetProperty("amount").GetDecimal():0}/{p.GetProperty("tendered").GetDecimal():0} {p.GetProperty("broughtBy")}")));
        // The first stock movement is the two Tusker bottles sold at 150 each, valued −300.
        Assert.Equal(-300m, detail.GetProperty("movements")[0].GetProperty("value").GetDecimal());
        // The last journal entry books the 700 cash: 700 / 1.16 = 603.45 sales and 96.55 VAT. The
        // lines are sorted so their stored order does not matter.
        Assert.Equal(["CASH 700 0", "SALES 0 603.45", "VAT_PAYABLE 0 96.55"], detail.GetProperty("journal").EnumerateArray().Last().GetProperty("lines").EnumerateArray()
            .Select(l => $"{l.GetProperty("code")} {l.GetProperty("debit").GetDecimal():0.##} {l.GetProperty("credit").GetDecimal():0.##}").Order());
        // Both lines are added, then the send, bill and receipt each show as a print around the
        // price change, discount, payment and settlement.
        Assert.Equal(["Opened", "Added", "Added", "Print", "Price change", "Discount", "Print", "Payment", "Settled", "Print"],
            detail.GetProperty("timeline").EnumerateArray().Select(e => e.GetProperty("kind").GetString()));
        Assert.Equal("ticket-1001.pdf", pdf.Content.Headers.ContentDisposition!.FileName);
        using (var doc = PdfDocument.Open(await pdf.Content.ReadAsByteArrayAsync()))
            Assert.Contains("Settled by Wanjiru on Bar till · receipt 1", string.Concat(doc.GetPages().Select(p => p.Text)));
        // An unknown ticket id gives the not_found code.
        Assert.Equal("not_found", await Problem(day.Admin.GetAsync($"/api/admin/tickets/{Guid.NewGuid()}"), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task The_till_prints_the_days_sales_by_user_on_its_receipt_printer_for_whoever_may_see_all_reports()
    {
        var waiter = await day.Server.SignIn(day.Till, "1357");
        // A waiter cannot print all users' sales, and the admin site's client is refused because
        // it is not a paired terminal.
        Assert.Equal("permission_denied", await Problem(waiter.PostAsync("/api/pos/reports/sales-by-user/print", null), HttpStatusCode.Forbidden));
        Assert.Equal("terminal_required", await Problem(day.Admin.PostAsync("/api/pos/reports/sales-by-user/print", null), HttpStatusCode.Forbidden));
        var supervisor = await day.Server.SignIn(day.Till, "4826");
        // Report slips already in the folder are counted so Printed skips them and reads the one
        // this call writes.
        var before = Directory.Exists(Path.Combine(day.Server.Folder, "print-output")) ? Directory.GetFiles(Path.Combine(day.Server.Folder, "print-output"), "*Report*").Length : 0;

        await Ok(supervisor.PostAsync("/api/pos/reports/sales-by-user/print", null));

        var slip = await Printed(day.Server, "Report", before);
        Assert.Contains("Otieno (Waiter)", slip);
        Assert.Contains("1 x #1002", slip);
        Assert.Contains("Guinness", slip);
    }

    /// <summary>The text of the next slip of a kind the printer worker wrote to the print-output folder.</summary>
    internal static async Task<string> Printed(Server server, string kind, int skip = 0)
    {
        var folder = Path.Combine(server.Folder, "print-output");
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (Directory.Exists(folder) && Directory.GetFiles(folder, $"*{kind}*").Order().Skip(skip).FirstOrDefault() is { } file)
                return new string(File.ReadAllText(file, System.Text.Encoding.Latin1).Where(c => c >= ' ' || c == '\n').ToArray());
        throw new TimeoutException($"No {kind} slip was printed.");
    }
}

/// <summary>A server taken through setup, shared by the settings, logo, preview, training and file tests; each
/// reads the state it starts from and leaves nothing the others read.</summary>
public sealed class SetUpServer : IAsyncLifetime
{
    public readonly Server Server = new();
    public HttpClient Admin = null!;
    /// <summary>
    /// Setup runs once per fixture; the returned client is signed in to the admin site.
    /// </summary>
    public async Task InitializeAsync() => Admin = await Server.SetUp();
    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>A PNG drawn with SkiaSharp: a black bar on white.</summary>
    public static ByteArrayContent Png(int width, int height, string type = "image/png")
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(width / 10f, height / 4f, width * 0.8f, height / 2f, new SKPaint { Color = SKColors.Black });
        }
        var content = new ByteArrayContent(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        content.Headers.ContentType = new(type);
        return content;
    }

    /// <summary>
    /// Wraps content as the multipart "file" field the upload endpoints read, with the given file
    /// name.
    /// </summary>
    public static MultipartFormDataContent File(HttpContent content, string name) => new() { { content, "file", name } };
}

public sealed class SettingsJobTests(SetUpServer s) : IClassFixture<SetUpServer>
{
    /// <summary>
    /// Flattens every section's entries into key → value text; JsonElement.ToString gives strings
    /// without quotes, so 14 reads "14". A key repeated across sections would make ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, string> Values(JsonElement settings) => settings.GetProperty("sections").EnumerateArray()
        .SelectMany(x => x.GetProperty("entries").EnumerateArray()).ToDictionary(e => e.GetProperty("key").GetString()!, e => e.GetProperty("value").ToString());

    [Fact]
    public async Task Settings_save_normalised_refuse_wrong_values_by_field_keep_a_history_and_rename_the_brand()
    {
        var before = await Json(s.Admin.GetAsync("/api/admin/settings"));
        // The version is the optimistic concurrency token every save must send.
        var version = before.GetProperty("version").GetInt64();
        Assert.Equal("NearestOne", Values(before)["money.rounding"]);

        // The name is sent with spaces and the currency in lower case to show that saving trims
        // and upper-cases them.
        var saved = await Send(s.Admin, "/api/admin/settings", new
        {
            version, values = new Dictionary<string, object> { ["business.name"] = "  Mama Oliech Grill ", ["business.currency"] = "kes", ["business.vatRate"] = 14, ["money.rounding"] = "NearestFive" },
        }, method: HttpMethod.Put);
        // A successful save raises the version by exactly one.
        Assert.Equal(version + 1, saved.GetProperty("version").GetInt64());
        Assert.Equal(("Mama Oliech Grill", "KES", "14", "NearestFive"), (Values(saved)["business.name"], Values(saved)["business.currency"], Values(saved)["business.vatRate"], Values(saved)["money.rounding"]));
        // Every wrong value is reported at once by key, including an unknown key, and the version
        // is current so only the values decide the result.
        Assert.Equal("business.vatRate,business.currency,business.timeZone,business.name,nope", await Problem(s.Admin.PutAsJsonAsync("/api/admin/settings", new
        {
            version = version + 1, values = new Dictionary<string, object> { ["business.vatRate"] = 120, ["business.currency"] = "KESH", ["business.timeZone"] = "Mars/Olympus", ["business.name"] = "", ["nope"] = 1 },
        }), HttpStatusCode.BadRequest));
        // Saving with the old version after another save is refused as settings_changed, even for
        // an otherwise valid value.
        Assert.Equal("settings_changed", await Problem(s.Admin.PutAsJsonAsync("/api/admin/settings",
            new { version, values = new Dictionary<string, object> { ["business.phone"] = "0711 111111" } }), HttpStatusCode.Conflict));
        var history = await Json(s.Admin.GetAsync("/api/admin/settings/history"));
        var renamed = history.EnumerateArray().First(h => h.GetProperty("key").GetString() == "business.name");
        // History entries carry the new value wrapped as a JSON object under "value".
        Assert.Equal(("Akinyi Odhiambo", "{\"value\":\"Mama Oliech Grill\"}"), (renamed.GetProperty("who").GetString(), renamed.GetProperty("new").GetString()));
        // The logo key is excluded because other tests on this shared server upload and remove
        // logos.
        Assert.Equal(["business.name", "business.vatRate", "money.rounding"], history.EnumerateArray()      // KES was KES: no change
            .Where(h => h.GetProperty("who").GetString() == "Akinyi Odhiambo").Select(h => h.GetProperty("key").GetString()).Where(k => k != "business.logo").Order());
        // The brand is read with an anonymous client, so it needs no sign-in and reflects the
        // saved name and currency at once.
        var brand = await Json(s.Server.CreateClient().GetAsync("/api/brand"));
        Assert.Equal(("Mama Oliech Grill", "KES"), (brand.GetProperty("name").GetString(), brand.GetProperty("currency").GetString()));
    }

    [Fact]
    public async Task A_logo_uploads_prints_at_the_papers_width_shows_on_the_brand_and_is_removed()
    {
        var settings = await Json(s.Admin.PostAsync("/api/admin/settings/logo", SetUpServer.File(SetUpServer.Png(600, 150), "logo.png")));
        var logo = settings.GetProperty("logoFileId").GetGuid();
        async Task<int> PrintWidth(int paper) =>
            SKBitmap.Decode(await (await Ok(s.Admin.GetAsync($"/api/admin/settings/logo/print.png?paper={paper}"))).Content.ReadAsByteArrayAsync()).Width;

        Assert.Equal("/api/admin/settings/logo/print.png", settings.GetProperty("logoPrintUrl").GetString());
        // The 600-pixel logo is rescaled to 256 pixels for 58 mm paper and 384 for 80 mm.
        Assert.Equal((256, 384), (await PrintWidth(58), await PrintWidth(80)));
        Assert.Equal(logo, (await Json(s.Server.CreateClient().GetAsync("/api/brand"))).GetProperty("logoFileId").GetGuid());
        Assert.Equal("logo_type", await Problem(s.Admin.PostAsync("/api/admin/settings/logo", SetUpServer.File(SetUpServer.Png(60, 15, "image/gif"), "logo.gif")), HttpStatusCode.BadRequest));
        // The bytes are not a PNG though labelled as one, so the file content is checked, not only
        // its declared type.
        var notAPicture = new ByteArrayContent("GIF89a, not a picture"u8.ToArray()) { Headers = { ContentType = new("image/png") } };
        Assert.Equal("logo_type", await Problem(s.Admin.PostAsync("/api/admin/settings/logo", SetUpServer.File(notAPicture, "logo.png")), HttpStatusCode.BadRequest));

        // Removing clears the setting, and both the print image and the brand lose the logo.
        var removed = await Send(s.Admin, "/api/admin/settings/logo", method: HttpMethod.Delete);

        Assert.Equal(JsonValueKind.Null, removed.GetProperty("logoFileId").ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Admin.GetAsync("/api/admin/settings/logo/print.png?paper=80")).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await Json(s.Server.CreateClient().GetAsync("/api/brand"))).GetProperty("logoFileId").ValueKind);
    }

    [Fact]
    public async Task The_receipt_preview_lays_out_unsaved_values_at_32_or_42_columns_and_saves_nothing()
    {
        // The logo is uploaded here too, so the preview has a logo to show whatever ran before it
        // on the shared server.
        await Ok(s.Admin.PostAsync("/api/admin/settings/logo", SetUpServer.File(SetUpServer.Png(300, 80), "logo.png")));

        // The values are only laid out for the preview; the last assertion checks the saved name
        // is unchanged.
        var narrow = await Send(s.Admin, "/api/admin/settings/receipt-preview", new
        {
            width = 32, values = new Dictionary<string, object> { ["business.name"] = "Nyama Choma Place", ["business.receiptFooter"] = "Asante sana", ["print.vatAmounts"] = false },
        });
        // The GET form takes unsaved values as URL-escaped JSON and, with no width given, lays out
        // at 42 columns.
        var wide = await Json(s.Admin.GetAsync("/api/admin/settings/receipt-preview?values=" + Uri.EscapeDataString("{\"business.vatRate\":8}")));

        var bill = narrow.GetProperty("bill").GetString()!;
        Assert.Contains("Nyama Choma Place", bill);
        Assert.Contains("Asante sana", bill);
        // The VAT-inclusive line still shows with print.vatAmounts false.
        Assert.Contains("Inclusive of VAT", bill);
        Assert.Equal(32, bill.Split('\n').Max(l => l.Length));
        Assert.NotNull(narrow.GetProperty("logoPng").GetString());
        Assert.Equal(42, wide.GetProperty("width").GetInt32());
        Assert.Contains("Total includes VAT 8%: KSh 57.04", wide.GetProperty("receipt").GetString());
        Assert.Equal("Choose 42 or 32 columns.", await Problem(s.Admin.PostAsJsonAsync("/api/admin/settings/receipt-preview", new { width = 40 }), HttpStatusCode.BadRequest));
        Assert.Equal("business.vatRate", await Problem(s.Admin.PostAsJsonAsync("/api/admin/settings/receipt-preview",
            new { width = 42, values = new Dictionary<string, object> { ["business.vatRate"] = 200 } }), HttpStatusCode.BadRequest));
        // A values parameter that is not JSON is refused before any layout.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Admin.GetAsync("/api/admin/settings/receipt-preview?values=notjson")).StatusCode);
        Assert.NotEqual("Nyama Choma Place", Values(await Json(s.Admin.GetAsync("/api/admin/settings")))["business.name"]);
    }

    [Fact]
    public async Task A_terminal_in_training_sees_and_writes_only_training_data_until_it_is_cleared()
    {
        var category = (await Send(s.Admin, "/api/admin/menu/categories", new { name = "Spirits" })).GetProperty("id").GetGuid();
        var item = await Send(s.Admin, "/api/admin/menu/items", new { name = "Kenya Cane", shortName = "Cane", categoryId = category, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() });
        var lists = (await Json(s.Admin.GetAsync("/api/admin/menu"))).GetProperty("priceLists");
        // Prices here are keyed by the price list id as a string; it serialises to the same JSON
        // key as a Guid.
        await Send(s.Admin, $"/api/admin/menu/items/{item.GetProperty("id")}/prices", new
        {
            prices = new Dictionary<string, decimal> { [lists.EnumerateArray().First(l => l.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetString()!] = 150 },
            allowZero = false, rowVersion = item.GetProperty("rowVersion").GetInt64(),
        }, method: HttpMethod.Put);
        object Ticket(string customer) => new { customerName = customer, lines = new[] { new { menuItemId = item.GetProperty("id").GetGuid(), quantity = 2 } } };
        var (bar, _) = await s.Server.Pair(s.Admin, "Counter till");
        // Two fresh terminals: one stays live, the other is put in training.
        var (practice, practiceId) = await s.Server.Pair(s.Admin, "Practice till");
        var owner = await s.Server.SignIn(bar, "2580");
        // The day may already be open from another test on this shared server, so it is opened
        // only when needed.
        if (!(await Json(owner.GetAsync("/api/pos/day"))).GetProperty("open").GetBoolean()) await Send(owner, "/api/day/open");
        var real = (await Send(owner, "/api/pos/tickets", Ticket("Real"))).GetProperty("number").GetInt32();
        var events = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The hub connects with the practice till's device token, so it receives that terminal's
        // events, queued for the check below.
        await using var hub = s.Server.Hub(practice.DefaultRequestHeaders.GetValues("X-Device-Token").First());
        hub.On<string, JsonElement>("event", (name, payload) => events.Enqueue(name + " " + payload));
        await hub.StartAsync();
        // The training row version is read from the admin training list, not the terminals list.
        var version = (await Json(s.Admin.GetAsync("/api/admin/training"))).GetProperty("terminals").EnumerateArray()
            .First(t => t.GetProperty("id").GetGuid() == practiceId).GetProperty("rowVersion").GetInt64();

        // A row version one ahead of the current one is refused as stale, and the terminal stays
        // out of training.
        Assert.Equal("stale", await Problem(s.Admin.PutAsJsonAsync($"/api/admin/training/terminals/{practiceId}", new { training = true, rowVersion = version + 1 }), HttpStatusCode.Conflict));
        Assert.True((await Send(s.Admin, $"/api/admin/training/terminals/{practiceId}", new { training = true, rowVersion = version }, method: HttpMethod.Put)).GetProperty("training").GetBoolean());
        var trainee = await s.Server.SignIn(practice, "2580");
        var day = await Json(trainee.GetAsync("/api/pos/day"));
        var seenBefore = await Json(trainee.GetAsync("/api/pos/tickets/takeaway"));
        var practised = await Send(trainee, "/api/pos/tickets", Ticket("Practice"));
        var status = await Json(s.Admin.GetAsync("/api/admin/training"));
        var tickets = Lines(await Send(s.Admin, "/api/admin/reports/tickets/run"));
        var onTheRealTill = await Json(owner.GetAsync("/api/pos/tickets/takeaway"));

        // The trainee sees an empty training day: no tickets and no profit figure, not the live
        // day's.
        Assert.Equal((0, JsonValueKind.Null), (day.GetProperty("summary").GetProperty("tickets").GetInt32(), day.GetProperty("summary").GetProperty("profit").ValueKind));
        Assert.Equal(0, seenBefore.GetArrayLength());
        Assert.Equal(300m, practised.GetProperty("total").GetDecimal());
        // The training status counts the one practice ticket, still open.
        Assert.Equal((1, 1), (status.GetProperty("tickets").GetInt32(), status.GetProperty("openTickets").GetInt32()));
        // The live till sees only its real ticket, not the practice one.
        Assert.Equal([real], onTheRealTill.EnumerateArray().Select(t => t.GetProperty("number").GetInt32()));
        // The admin tickets report's totals line counts a single ticket of 300.
        Assert.Equal("1 tickets||||||300|0|||0|0", tickets.Last(l => l.Contains("tickets|")));
        // Polls up to 50 times at 100 ms for a tables.changed event before checking the queue for
        // the settings change sent to the practice till.
        for (var i = 0; i < 50 && !events.Any(e => e.StartsWith("tables.changed")); i++) await Task.Delay(100);
        Assert.Contains(events, e => e.StartsWith("settings.changed") && e.Contains(practiceId.ToString()));

        // Clearing removes the one training ticket and reports how many went; the real ticket
        // survives.
        Assert.Equal(1, (await Send(s.Admin, "/api/admin/training/clear")).GetProperty("tickets").GetInt32());
        Assert.Equal(0, (await Json(s.Admin.GetAsync("/api/admin/training"))).GetProperty("tickets").GetInt32());
        Assert.Equal(0, (await Json(trainee.GetAsync("/api/pos/tickets/takeaway"))).GetArrayLength());
        Assert.Equal([real], (await Json(owner.GetAsync("/api/pos/tickets/takeaway"))).EnumerateArray().Select(t => t.GetProperty("number").GetInt32()));
    }

    [Fact]
    public async Task A_public_file_is_served_to_anyone_and_a_private_one_is_not()
    {
        // The logo upload and a money attachment are both PNGs, so only the kind of file decides
        // whether it is served.
        var logo = (await Json(s.Admin.PostAsync("/api/admin/settings/logo", SetUpServer.File(SetUpServer.Png(200, 50), "logo.png")))).GetProperty("logoFileId").GetGuid();
        var attachment = (await Json(s.Admin.PostAsync("/api/admin/money/attachments", SetUpServer.File(SetUpServer.Png(200, 50), "receipt.png")))).GetProperty("fileId").GetGuid();
        var anyone = s.Server.CreateClient();

        // The anonymous client has no session or device token.
        var served = await Ok(anyone.GetAsync($"/files/{logo}"));

        Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
        Assert.Equal(50, SKBitmap.Decode(await served.Content.ReadAsByteArrayAsync()).Height);
        // A private attachment answers 404, the same as an id that does not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await anyone.GetAsync($"/files/{attachment}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anyone.GetAsync($"/files/{Guid.NewGuid()}")).StatusCode);
    }
}
