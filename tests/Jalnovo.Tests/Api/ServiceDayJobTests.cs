/*
 * End-to-end tests of the service day, run against the in-process server, drive the HTTP API the
 * way the admin site, the tills and their signed-in staff do, then check response bodies, printed
 * slip files, hub events and rows read straight from the database. Every job test builds its own
 * Server and passes it to Floor.Open, which sets up a business with a menu, a printer, two paired
 * tills, four staff and four tables, and can also open the day. Approval tokens, approval headers,
 * refused-call parsing and polling come from the static helpers at the bottom of the first class.
 * The rule tests share one Server and Floor through a class fixture and call application services
 * resolved from its container. Some tests rewrite timestamps or statuses in the database to reach
 * states the API would only reach with time or a printer fault.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Day;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Tests.Api;

/// <summary>The service day as the tills run it: the day, shifts, the floor, tickets, corrections, approvals and settling.</summary>
public sealed class ServiceDayJobTests
{
    /// <summary>
    /// The day is opened on the supervisor's session because Floor.Open is told not to open it; the
    /// close is refused while the two waiter tickets and the cashier's shift are open, and succeeds
    /// once one ticket is settled, the shift is counted and closed, and the other ticket is emptied
    /// and closed.
    /// </summary>
    [Fact]
    public async Task The_day_opens_once_will_not_close_over_open_tickets_or_shifts_prints_its_Z_report_and_ends_sessions_after_the_warning()
    {
        await using var server = new Server();
        // openDay false leaves the work period unopened, so the first GET reports open as false
        // and the first open call is the one under test.
        var f = await Floor.Open(server, openDay: false);
        var boss = await server.SignIn(f.Till1, Floor.SupervisorPin);
        Assert.False((await Server.Json(boss.GetAsync("/api/pos/day"))).GetProperty("open").GetBoolean());
        await Server.Ok(boss.PostAsync("/api/day/open", null));
        // A second open of a day that is already open is answered with 409 Conflict, not a second
        // work period.
        Assert.Equal(HttpStatusCode.Conflict, (await boss.PostAsync("/api/day/open", null)).StatusCode);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        Assert.Equal("permission_denied", (await Problem(waiter.PostAsync("/api/day/open", null))).Code);
        // The path of the first ticket is kept as a string because it is settled later; its single
        // Tusker at 350 is the only sale the Z report counts.
        var sold = $"/api/pos/tickets/{(await f.Start(waiter, "T 1", ("Tusker", 1))).GetProperty("id")}";
        var ticket = await f.Start(waiter, "T 2", ("Chips", 1));
        var cashier = await server.SignIn(f.Till2, Floor.CashierPin);
        // A zero float makes the drawer's expected cash equal to the cash taken, so a count of 350
        // after the 350 sale leaves no difference.
        var shift = await Server.Json(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 0 } }));

        // The blockers listed by GET and the refusal from close are read before anything changes,
        // so both reflect the same two tickets and one shift.
        var blockers = (await Server.Json(boss.GetAsync("/api/pos/day"))).GetProperty("blockers");
        var refused = await Problem(boss.PostAsync("/api/pos/day/close", null));
        Assert.Equal(2, blockers.GetProperty("openTickets").GetArrayLength());
        Assert.Equal(1, blockers.GetProperty("openShifts").GetArrayLength());
        // The refusal body lists the blocking tickets and shifts separately, and its code is
        // open_tickets even though a shift is also blocking.
        Assert.Equal(("open_tickets", 2, 1), (refused.Code, refused.Body.GetProperty("tickets").GetArrayLength(), refused.Body.GetProperty("shifts").GetArrayLength()));

        // A ticket is locked, sent and paid before it is settled; the 500 tendered against a 350
        // total leaves 150 change, which is why paymentsTotal below is 350 and not 500.
        await Server.Ok(cashier.PostAsync(sold + "/lock", null));
        await Server.Ok(cashier.PostAsync(sold + "/send", null));
        await Server.Ok(cashier.PostAsJsonAsync(sold + "/payments", new { type = "Cash", tendered = 500 }));
        await Server.Ok(cashier.PostAsync(sold + "/settle", null));
        var id = shift.GetProperty("id").GetGuid();
        await Server.Ok(cashier.PostAsJsonAsync($"/api/pos/shifts/{id}/count", new { count = new { total = 350 } }));
        // Closing a shift needs a supervisor's day.open_close approval token in the request
        // header, asked for on the same till with the supervisor's PIN.
        await Call(cashier, HttpMethod.Post, $"/api/pos/shifts/{id}/close", null, await Token(f.Till2, Floor.SupervisorPin, "day.open_close"));
        var t = $"/api/pos/tickets/{ticket.GetProperty("id")}";
        await Server.Ok(boss.PostAsync(t + "/lock", null));
        // Setting the only line's quantity to zero leaves an empty ticket that close-empty
        // accepts, which removes the second blocker without a sale.
        await Server.Ok(boss.PatchAsJsonAsync($"{t}/lines/{Floor.Line(ticket, "Chips")}", new { quantity = 0 }));
        await Server.Ok(boss.PostAsync(t + "/close-empty", null));
        var closed = await Server.Json(boss.PostAsync("/api/pos/day/close", null));
        var summary = closed.GetProperty("summary");
        // Only the settled ticket is counted: gross 350 is one Tusker, and paymentsTotal 350 is
        // what was applied to it rather than the 500 tendered.
        Assert.Equal((true, 1, 350m, 350m), (closed.GetProperty("printed").GetBoolean(), summary.GetProperty("tickets").GetInt32(),
            summary.GetProperty("gross").GetDecimal(), summary.GetProperty("paymentsTotal").GetDecimal()));
        await f.Slip("DAY REPORT - Z");

        // The close time is moved two minutes back and the session start times three minutes back,
        // so the sessions began before the close and the close looks old enough for
        // EndSessionsAfterDayClose to act when it is run by hand.
        await using (var scope = server.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
            await db.Database.ExecuteSqlRawAsync("UPDATE \"WorkPeriods\" SET \"ClosedAt\" = \"ClosedAt\" - interval '2 minutes'");
            await db.Database.ExecuteSqlRawAsync("UPDATE \"UserSessions\" SET \"StartedAt\" = \"StartedAt\" - interval '3 minutes'");
            await scope.ServiceProvider.GetRequiredService<EndSessionsAfterDayClose>().Run(default);
        }
        // Once the job has run, the supervisor's bearer token is refused with 401 and the code
        // day_closed, not just a generic unauthorized.
        var after = await Problem(boss.GetAsync("/api/pos/day"));
        Assert.Equal((HttpStatusCode.Unauthorized, "day_closed"), (after.Status, after.Code));
    }

    /// <summary>
    /// A float given as notes and coins is totalled, a shift runs with a drop and an approved
    /// pay-out, and its single blind count gives a shortage that a supervisor signs off and that is
    /// posted to the ledger.
    /// </summary>
    [Fact]
    public async Task A_cashier_shift_takes_a_float_drops_and_pay_outs_counts_once_blind_and_closes_with_a_supervisor_posting_the_shortage()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var cashier = await server.SignIn(f.Till1, Floor.CashierPin);
        // The notes map is keyed by denomination with a count as its value: 2 × 1000 + 1 × 500 +
        // 40 in coins makes the opening float of 2540.
        var shift = await Server.Json(cashier.PostAsJsonAsync("/api/pos/shifts",
            new { @float = new { notes = new Dictionary<string, int> { ["1000"] = 2, ["500"] = 1 }, coins = 40 } }));
        Assert.Equal(2540m, shift.GetProperty("openingFloat").GetDecimal());
        // A cashier may have only one open shift; the second open is refused even with a null
        // float.
        Assert.Equal("shift_already_open", (await Problem(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = (object?)null }))).Code);
        // The shift id is read back from /current rather than taken from the open response, so the
        // current-shift lookup is tested as well.
        var s = $"/api/pos/shifts/{(await Server.Json(cashier.GetAsync("/api/pos/shifts/current"))).GetProperty("shift").GetProperty("id")}";

        // A negative drop amount fails validation with 400 before any drawer movement is written.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(cashier.PostAsJsonAsync(s + "/drop", new { amount = -5 }))).Status);
        await Server.Ok(cashier.PostAsJsonAsync(s + "/drop", new { amount = 1000, note = "safe" }));
        var payOut = new { amount = 300, categoryId = shift.GetProperty("categories")[0].GetProperty("id").GetGuid(), note = "ice" };
        // The same pay-out body is sent twice: first with no approval, which is refused, then with
        // a supervisor's cash.expense token in the header.
        Assert.Equal("approval_required", (await Problem(cashier.PostAsJsonAsync(s + "/pay-out", payOut))).Code);
        await Call(cashier, HttpMethod.Post, s + "/pay-out", payOut, await Token(f.Till1, Floor.SupervisorPin, "cash.expense"));
        // Expected cash is the float less the drop and the pay-out: 2540 − 1000 − 300 = 1240, with
        // no sales on this shift.
        Assert.Equal(1240m, (await Server.Json(cashier.GetAsync(s + "/summary"))).GetProperty("expected").GetDecimal());

        // A count of 1200 against an expected 1240 gives a difference of −40; the count is
        // accepted once, so a recount of the right figure is refused with already_counted.
        var counted = await Server.Json(cashier.PostAsJsonAsync(s + "/count", new { count = new { total = 1200 }, note = "coins short" }));
        Assert.Equal(-40m, counted.GetProperty("difference").GetDecimal());
        Assert.Equal("already_counted", (await Problem(cashier.PostAsJsonAsync(s + "/count", new { count = new { total = 1240 } }))).Code);
        Assert.Equal("approval_required", (await Problem(cashier.PostAsync(s + "/close", null))).Code);
        // The shift closes only with the supervisor's approval, and the approver's name (Baraka)
        // is recorded as signedOffBy.
        var closed = await Call(cashier, HttpMethod.Post, s + "/close", null, await Token(f.Till1, Floor.SupervisorPin, "day.open_close"));

        Assert.Equal(("Closed", "Baraka"), (closed.GetProperty("status").GetString(), closed.GetProperty("signedOffBy").GetString()));
        // The 40 short is posted as a debit on the CASH_OVER_SHORT account; Posted sums every
        // journal line on that account's debit side.
        Assert.Equal(40m, await f.Posted("CASH_OVER_SHORT", debit: true));
        Assert.Contains("SHORT", await f.Slip("CASH-UP"));
        // my-sales answers for the signed-in cashier, so the name returned is the cashier's own,
        // and its print call produces a slip headed with that name.
        Assert.Equal("Achieng", (await Server.Json(cashier.GetAsync("/api/pos/my-sales"))).GetProperty("name").GetString());
        await Server.Ok(cashier.PostAsync("/api/pos/my-sales/print", null));
        await f.Slip("MY SALES - Achieng");
    }

    /// <summary>
    /// Table and area names must be unique after trimming and ignoring case, a table's rowVersion
    /// guards concurrent edits, and a table that holds an open ticket can't be deactivated or
    /// deleted, nor can its area be deactivated.
    /// </summary>
    [Fact]
    public async Task The_table_layout_keeps_names_unique_and_keeps_tables_in_use_on_the_floor()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var a = f.Admin;
        // Floor.Open already made an area called Main, so " main ", which differs only in spaces
        // and case, is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(a.PostAsJsonAsync("/api/admin/tables/areas", new { name = " main ", sortOrder = 2, active = true }))).Status);
        // Quick-add over 4 to 5 adds only the names that are free: T 4 already exists from
        // Floor.Open and is reported as skipped, so only T 5 is added.
        var added = await Server.Json(a.PostAsJsonAsync("/api/admin/tables/quick-add", new { @from = 4, to = 5, areaId = f.Area, prefix = "T" }));
        Assert.Equal(["T 5"], added.GetProperty("added").EnumerateArray().Select(n => n.GetString()));
        Assert.Equal(["T 4"], added.GetProperty("skipped").EnumerateArray().Select(n => n.GetString()));
        // A table named "t 5" collides with T 5 in the same way and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(a.PostAsJsonAsync("/api/admin/tables", new { name = "t 5", areaId = f.Area, sortOrder = 9, active = true }))).Status);
        var five = await Table(a, "T 5");
        var rename = new { name = "Patio 1", areaId = f.Area, sortOrder = 5, active = true, rowVersion = five.GetProperty("rowVersion").GetInt64() };
        await Server.Ok(a.PutAsJsonAsync($"/api/admin/tables/{five.GetProperty("id")}", rename));
        // The same rename is sent again with the rowVersion it had before the first save, so the
        // server answers stale and not a silent overwrite.
        Assert.Equal("stale", (await Problem(a.PutAsJsonAsync($"/api/admin/tables/{five.GetProperty("id")}", rename))).Code);

        // Starting a ticket on T 1 is what puts that table in use for the deactivate, area
        // deactivate and delete refusals that follow.
        await f.Start(await server.SignIn(f.Till2, Floor.WaiterPin), "T 1", ("Tusker", 1));
        var one = await Table(a, "T 1");
        Assert.Equal("table_in_use", (await Problem(a.PutAsJsonAsync($"/api/admin/tables/{one.GetProperty("id")}",
            new { name = "T 1", areaId = f.Area, sortOrder = 1, active = false, rowVersion = one.GetProperty("rowVersion").GetInt64() }))).Code);
        Assert.Equal("table_in_use", (await Problem(a.PutAsJsonAsync($"/api/admin/tables/areas/{f.Area}", new { name = "Main", sortOrder = 1, active = false }))).Code);
        Assert.Equal("table_in_use", (await Problem(a.DeleteAsync($"/api/admin/tables/{one.GetProperty("id")}"))).Code);
        // Deleting the Main area is refused with 400 even though no error code is checked, since
        // its tables still belong to it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(a.DeleteAsync($"/api/admin/tables/areas/{f.Area}"))).Status);
        // T 5, now named Patio 1, has no ticket, so it can be deleted; the new, empty Patio area
        // can be deleted too.
        await Server.Ok(a.DeleteAsync($"/api/admin/tables/{five.GetProperty("id")}"));
        var patio = await Server.Json(a.PostAsJsonAsync("/api/admin/tables/areas", new { name = "Patio", sortOrder = 2, active = true }));
        await Server.Ok(a.DeleteAsync($"/api/admin/tables/areas/{patio.GetProperty("id")}"));

        var tables = await Server.Json(a.GetAsync("/api/admin/tables"));
        // After the rename and the deletes, only the four tables from Floor.Open are left.
        Assert.Equal(["T 1", "T 2", "T 3", "T 4"], tables.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // openTickets on the table row lists ticket numbers, and 1001 is the first number given on
        // a fresh server.
        Assert.Equal([1001L], one.GetProperty("openTickets").EnumerateArray().Select(n => n.GetInt64()));
        // The table admin endpoint is closed to a waiter's session, which gets permission_denied.
        Assert.Equal("permission_denied", (await Problem((await server.SignIn(f.Till2, Floor.WaiterPin)).GetAsync("/api/admin/tables"))).Code);
    }

    /// <summary>
    /// A waiter sees every table, a filtered set of tables and the takeaways; once
    /// pos.showOthersTickets is false, another waiter sees the ticket as private with a zero total,
    /// can't open it and can't start a ticket on its table.
    /// </summary>
    [Fact]
    public async Task The_floor_shows_the_tables_the_takeaways_and_a_ticket_and_hides_another_waiters_when_the_setting_says_so()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var ticket = await f.Start(waiter, "T 1", ("Tusker", 2), ("Chips", 1));
        // A null tableId makes the ticket a takeaway, which is where the customer name Tom is
        // shown.
        await Server.Ok(waiter.PostAsJsonAsync("/api/pos/tickets",
            new { tableId = (Guid?)null, customerName = "Tom", lines = new[] { new { menuItemId = f.Items["Chips"], quantity = 2 } } }));

        var all = await Server.Json(waiter.GetAsync("/api/pos/tables"));
        var some = await Server.Json(waiter.GetAsync($"/api/pos/tables?tableIds={f.Tables["T 1"]},{f.Tables["T 2"]}"));
        var tile = all.GetProperty("tables")[0].GetProperty("tickets")[0];
        // The full list holds all four tables, while the tableIds filter with two ids returns two.
        Assert.Equal((4, 2, true), (all.GetProperty("tables").GetArrayLength(), some.GetProperty("tables").GetArrayLength(), all.GetProperty("dayOpen").GetBoolean()));
        // The tile's total is 2 × 350 + 200 = 900, and both of its lines are still unsent, so
        // newLines is 2.
        Assert.Equal((900m, 2), (tile.GetProperty("total").GetDecimal(), tile.GetProperty("newLines").GetInt32()));
        Assert.Equal("Tom", (await Server.Json(waiter.GetAsync("/api/pos/tickets/takeaway")))[0].GetProperty("customerName").GetString());
        var id = ticket.GetProperty("id");
        Assert.Equal(2, (await Server.Json(waiter.GetAsync($"/api/pos/tickets/{id}"))).GetProperty("lines").GetArrayLength());

        var settings = await Server.Json(f.Admin.GetAsync("/api/admin/settings"));
        // Settings are saved with the version just read; only the pos.showOthersTickets key is
        // sent in values.
        await Server.Ok(f.Admin.PutAsJsonAsync("/api/admin/settings",
            new { version = settings.GetProperty("version").GetInt64(), values = new Dictionary<string, object> { ["pos.showOthersTickets"] = false } }));
        var other = await server.SignIn(f.Till1, Floor.OtherWaiterPin);
        var hidden = (await Server.Json(other.GetAsync($"/api/pos/tables?tableIds={f.Tables["T 1"]}"))).GetProperty("tables")[0].GetProperty("tickets")[0];
        // The other waiter's tile still shows the ticket but marked private, with its total given
        // as 0 rather than 900.
        Assert.Equal((true, 0m), (hidden.GetProperty("private").GetBoolean(), hidden.GetProperty("total").GetDecimal()));
        Assert.Equal("ticket_not_yours", (await Problem(other.GetAsync($"/api/pos/tickets/{id}"))).Code);
        Assert.Equal("table_taken", (await Problem(other.PostAsJsonAsync("/api/pos/tickets",
            new { tableId = f.Tables["T 1"], lines = new[] { new { menuItemId = f.Items["Tusker"], quantity = 1 } } }))).Code);
    }

    /// <summary>
    /// Till 2 (Garden) is switched to a second price list where Tusker is 400, a ticket is priced
    /// with its choices, and only the session holding the ticket's lock may change it while a hub
    /// client hears the lock move to another terminal.
    /// </summary>
    [Fact]
    public async Task A_ticket_opens_at_the_terminals_prices_with_its_choices_and_is_edited_only_by_the_terminal_holding_its_lock()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var menu = await Server.Json(f.Admin.GetAsync("/api/admin/menu"));
        // The second price list is the first one that is not the default; Floor.Open priced
        // everything only on the default list.
        var price2 = menu.GetProperty("priceLists").EnumerateArray().First(l => !l.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        var tusker = menu.GetProperty("items").EnumerateArray().First(i => i.GetProperty("name").GetString() == "Tusker");
        // The item's price update carries the rowVersion read from the menu, so it has to come
        // after the menu GET.
        await Server.Ok(f.Admin.PutAsJsonAsync($"/api/admin/menu/items/{f.Items["Tusker"]}/prices",
            new { prices = new Dictionary<Guid, decimal> { [price2] = 400 }, allowZero = false, rowVersion = tusker.GetProperty("rowVersion").GetInt64() }));
        await Server.Ok(f.Admin.PutAsJsonAsync($"/api/admin/terminals/{f.Terminal2}/price-list", new { priceListId = price2 }));
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var boss = await server.SignIn(f.Till1, Floor.SupervisorPin);
        // RunContinuationsAsynchronously keeps the test's continuation off the hub's callback
        // thread when the handler sets the result.
        var locks = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The hub is opened with till 2's device token and the waiter's bearer token, read back
        // from the client's Authorization header.
        await using var hub = server.Hub(Floor.DeviceToken(f.Till2), waiter.DefaultRequestHeaders.Authorization!.Parameter);
        hub.On<string, JsonElement>("event", (name, payload) =>
        {
            // Only a ticket.lock event naming Baraka completes the task, so the waiter's own lock
            // events are ignored.
            if (name == "ticket.lock" && payload.GetProperty("userName").GetString() == "Baraka") locks.TrySetResult(payload);
        });
        await hub.StartAsync();

        // Nyama Choma with no choice breaks the Doneness group's minimum of one and is refused
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(waiter.PostAsJsonAsync("/api/pos/tickets",
            new { tableId = f.Tables["T 2"], lines = new[] { new { menuItemId = f.Items["Nyama Choma"], quantity = 1 } } }))).Status);
        var ticket = await Server.Json(waiter.PostAsJsonAsync("/api/pos/tickets", new
        {
            tableId = f.Tables["T 2"], note = "window",
            lines = new object[] { new { menuItemId = f.Items["Tusker"], quantity = 2 }, new { menuItemId = f.Items["Nyama Choma"], quantity = 1, optionIds = new[] { f.Options["Well done"] } } },
        }));
        // At till 2's prices: 2 × 400 Tusker plus Nyama Choma 800 with Well done +50 gives 800 +
        // 850 = 1650.
        Assert.Equal(1650m, ticket.GetProperty("total").GetDecimal());
        var t = $"/api/pos/tickets/{ticket.GetProperty("id")}";
        // The waiter holds the lock from opening the ticket, so the supervisor's lock call
        // succeeds but returns editable false and names the holder.
        var held = await Server.Json(boss.PostAsync(t + "/lock", null));
        Assert.Equal((false, "Wanjiru"), (held.GetProperty("editable").GetBoolean(), held.GetProperty("heldBy").GetProperty("user").GetString()));
        Assert.Equal("ticket_locked", (await Problem(boss.PostAsJsonAsync(t + "/lines", new { menuItemId = f.Items["Chips"], optionIds = Array.Empty<Guid>(), quantity = 1 }))).Code);

        // Adding one more Tusker with no choices merges into the existing Tusker line: two lines
        // remain and that line's quantity becomes 3.
        var topped = await Server.Json(waiter.PostAsJsonAsync(t + "/lines", new { menuItemId = f.Items["Tusker"], optionIds = Array.Empty<Guid>(), quantity = 1 }));
        Assert.Equal((2, 3m), (topped.GetProperty("lines").GetArrayLength(), Floor.Find(topped, "Tusker").GetProperty("quantity").GetDecimal()));
        var chips = Floor.Line(await Server.Json(waiter.PostAsJsonAsync(t + "/lines", new { menuItemId = f.Items["Chips"], optionIds = Array.Empty<Guid>(), quantity = 3 })), "Chips");
        // After the Tusker line becomes 3 × 400 the total is 2050; three Chips make 2650, and
        // cutting them to two gives 2450.
        Assert.Equal(2450m, (await Server.Json(waiter.PatchAsJsonAsync($"{t}/lines/{chips}", new { quantity = 2 }))).GetProperty("total").GetDecimal());
        // A quantity of 0 takes the Chips off again (2050), and deleting the Nyama Choma line
        // leaves 3 × 400 = 1200.
        Assert.Equal(2050m, (await Server.Json(waiter.PatchAsJsonAsync($"{t}/lines/{chips}", new { quantity = 0 }))).GetProperty("total").GetDecimal());
        Assert.Equal(1200m, (await Server.Json(waiter.DeleteAsync($"{t}/lines/{Floor.Line(ticket, "Nyama Choma")}"))).GetProperty("total").GetDecimal());
        // The customer name is stored trimmed, so " Juma " comes back as "Juma".
        var named = await Server.Json(waiter.PatchAsJsonAsync(t, new { note = "by the door", customerName = " Juma " }));
        Assert.Equal(("by the door", "Juma"), (named.GetProperty("note").GetString(), named.GetProperty("customerName").GetString()));
        // A customer name of 61 characters is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(waiter.PatchAsJsonAsync(t, new { note = "", customerName = new string('x', 61) }))).Status);

        // Once the waiter releases the lock, the supervisor's next lock call is editable, and the
        // hub event that follows names the supervisor's terminal, Counter.
        await Server.Ok(waiter.DeleteAsync(t + "/lock"));
        Assert.True((await Server.Json(boss.PostAsync(t + "/lock", null))).GetProperty("editable").GetBoolean());
        Assert.Equal("Counter", (await locks.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("terminalName").GetString());
    }

    /// <summary>
    /// Sending prints a dispense slip and writes the stock sale through Tusker's recipe; a bill
    /// prints once without approval, a reprint needs one, and a failed print job can be retried
    /// until it is marked sent.
    /// </summary>
    [Fact]
    public async Task Sending_prints_the_round_and_sells_its_stock_and_bills_copies_and_failed_jobs_print_again()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var ticket = await f.Start(waiter, "T 1", ("Tusker", 2), ("Chips", 1));
        var t = $"/api/pos/tickets/{ticket.GetProperty("id")}";

        // Every line of the send response is Printed, and the dispense slip is found by its file
        // name or text.
        var sent = await Server.Json(waiter.PostAsync(t + "/send", null));
        Assert.All(sent.GetProperty("lines").EnumerateArray(), l => Assert.Equal("Printed", l.GetProperty("status").GetString()));
        Assert.Contains("2 x Tusker", await f.Slip("Dispense"));
        var moved = await Server.Json(f.Admin.GetAsync($"/api/admin/stock/items/{f.StockItem}/movements"));
        // Two Tuskers at one bottle each by the recipe make a Sale movement of −2 at the Bar
        // location the till sells from.
        Assert.Equal(("Sale", -2m, "Bar"), (moved[0].GetProperty("kind").GetString(), moved[0].GetProperty("quantity").GetDecimal(), moved[0].GetProperty("location").GetString()));
        // With every line already sent, a second send has nothing new and is refused.
        Assert.Equal("nothing_new", (await Problem(waiter.PostAsync(t + "/send", null))).Code);

        await Server.Ok(waiter.PostAsync(t + "/print-bill", null));
        Assert.Contains("BILL 1", await f.Slip("Bill"));
        // The first bill needs no approval; asking print-bill again is refused, and reprint-bill
        // with a ticket.reprint token prints bill 2 marked REPRINT.
        Assert.Equal("approval_required", (await Problem(waiter.PostAsync(t + "/print-bill", null))).Code);
        await Call(waiter, HttpMethod.Post, t + "/reprint-bill", null, await Token(f.Till2, Floor.SupervisorPin, "ticket.reprint"));
        Assert.Contains("BILL 2", await f.Slip("REPRINT"));
        await Server.Ok(waiter.PostAsJsonAsync(t + "/lines", new { menuItemId = f.Items["Chips"], optionIds = Array.Empty<Guid>(), quantity = 1 }));
        var printed = await Server.Json(waiter.PostAsync(t + "/print", null));
        // The new Chips line is the only one in print round 2, and the bill printed with it is
        // numbered 3 after bills 1 and 2.
        Assert.Equal((3, 1), (printed.GetProperty("billNumber").GetInt32(), printed.GetProperty("lines").EnumerateArray().Count(l => l.GetProperty("printRound").ToString() == "2")));
        Assert.Contains("2 x Chips", await f.Slip("BILL 3"));

        // The oldest Dispense job is marked Failed directly in the database, since the file
        // transport gives no way to make a print fail through the API.
        Guid job;
        await using (var scope = server.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
            job = await db.PrintJobs.Where(j => j.Kind == PrintJobKind.Dispense).OrderBy(j => j.CreatedAt).Select(j => j.Id).FirstAsync();
            await db.PrintJobs.Where(j => j.Id == job).ExecuteUpdateAsync(u => u.SetProperty(j => j.Status, PrintJobStatus.Failed));
        }
        Assert.Equal(1, (await Server.Json(waiter.GetAsync(t))).GetProperty("failedJobs").GetArrayLength());
        // Retrying a job id that does not belong to the ticket is answered 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Problem(waiter.PostAsync($"{t}/print-jobs/{Guid.NewGuid()}/retry", null))).Status);
        await Server.Ok(waiter.PostAsync($"{t}/print-jobs/{job}/retry", null));
        // The retry runs in the background, so the test polls until the ticket lists no failed
        // jobs and the job's row has status Sent.
        await Until(async () => (await Server.Json(waiter.GetAsync(t))).GetProperty("failedJobs").GetArrayLength() == 0 && await f.JobSent(job));
    }

    /// <summary>
    /// Voids, gifts, discounts and price changes each need the matching approval token; a void
    /// after the bill is printed prints a void slip and a corrected bill and returns the stock.
    /// </summary>
    [Fact]
    public async Task Voids_gifts_price_changes_and_discounts_need_their_approval_and_a_void_after_the_bill_prints_a_corrected_one()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        // The starting total is 4 × 350 + 2 × 200 = 1800; it is sent and billed before any
        // correction.
        var ticket = await f.Start(waiter, "T 1", ("Tusker", 4), ("Chips", 2));
        var t = $"/api/pos/tickets/{ticket.GetProperty("id")}";
        await Server.Ok(waiter.PostAsync(t + "/send", null));
        await Server.Ok(waiter.PostAsync(t + "/print-bill", null));
        var tusker = $"{t}/lines/{Floor.Line(ticket, "Tusker")}";

        Assert.Equal("approval_required", (await Problem(waiter.PostAsJsonAsync(tusker + "/void", new { quantity = 1, reason = "Wrong item" }))).Code);
        // An approval token is given here, yet the void is refused with reason_required: "Thirsty"
        // is not accepted as a void reason, while "Wrong item" is.
        Assert.Equal("reason_required", (await Problem(Send(waiter, HttpMethod.Post, tusker + "/void", new { quantity = 1, reason = "Thirsty" },
            await Token(f.Till2, Floor.SupervisorPin, "order.void")))).Code);
        var voided = await Call(waiter, HttpMethod.Post, tusker + "/void", new { quantity = 1, reason = "Wrong item" }, await Token(f.Till2, Floor.SupervisorPin, "order.void"));
        // Voiding one of four Tuskers leaves 1800 − 350 = 1450.
        Assert.Equal(1450m, voided.GetProperty("total").GetDecimal());
        Assert.Contains("Approved: Baraka", await f.Slip("VOID"));
        Assert.Contains("3 x Tusker", await f.Slip("Corrected bill"));
        var moved = await Server.Json(f.Admin.GetAsync($"/api/admin/stock/items/{f.StockItem}/movements"));
        // The voided bottle comes back as a VoidReturn movement of +1, the newest movement on the
        // stock item.
        Assert.Equal(("VoidReturn", 1m), (moved[0].GetProperty("kind").GetString(), moved[0].GetProperty("quantity").GetDecimal()));

        // The waiter gives up the lock before the cashier, and later the supervisor, lock and edit
        // the same ticket.
        await Server.Ok(waiter.DeleteAsync(t + "/lock"));
        var cashier = await server.SignIn(f.Till2, Floor.CashierPin);
        await Server.Ok(cashier.PostAsync(t + "/lock", null));
        await Call(cashier, HttpMethod.Post, $"{t}/lines/{Floor.Line(ticket, "Chips")}/gift", new { quantity = 1, reason = "House" }, await Token(f.Till2, Floor.SupervisorPin, "order.gift"));
        Assert.Equal("approval_required", (await Problem(cashier.PostAsJsonAsync(t + "/discount", new { kind = "Percent", value = 10, reason = "Promotion" }))).Code);
        await Call(cashier, HttpMethod.Post, t + "/discount", new { kind = "Percent", value = 10, reason = "Promotion" }, await Token(f.Till2, Floor.SupervisorPin, "order.discount"));
        var boss = await server.SignIn(f.Till2, Floor.SupervisorPin);
        await Server.Ok(boss.PostAsync(t + "/lock", null));
        // The price change is approved with the owner's PIN rather than the supervisor's.
        var priced = await Call(boss, HttpMethod.Post, tusker + "/price", new { quantity = 1, newUnitPrice = 300, reason = "happy hour" }, await Token(f.Till2, Floor.OwnerPin, "order.change_price"));

        // Subtotal: two Tuskers at 350 plus one at 300 is 1000, plus one paid Chips at 200 and one
        // gifted at 0, giving 1200; the 10% discount is 120, leaving 1080.
        Assert.Equal((1200m, 120m, 1080m), (priced.GetProperty("subtotal").GetDecimal(), priced.GetProperty("discountTotal").GetDecimal(), priced.GetProperty("total").GetDecimal()));
        var lines = priced.GetProperty("lines").EnumerateArray().ToList();
        Assert.Equal(1, lines.Count(l => l.GetProperty("isGift").GetBoolean()));
        // The repriced Tusker keeps its original 350 beside the new unit price of 300.
        Assert.Equal(350m, lines.Single(l => l.GetProperty("unitPrice").GetDecimal() == 300).GetProperty("originalUnitPrice").GetDecimal());

        // Only lines still New are picked, so the sent lines made earlier are not mixed in.
        JsonElement[] Unsent(JsonElement detail) => detail.GetProperty("lines").EnumerateArray().Where(l => l.GetProperty("status").GetString() == "New").ToArray();
        var beer = new { menuItemId = f.Items["Tusker"], optionIds = Array.Empty<Guid>(), quantity = 1 };
        var gifted = Unsent(await Server.Json(boss.PostAsJsonAsync(t + "/lines", beer)))[0].GetProperty("id");
        await Call(boss, HttpMethod.Post, $"{t}/lines/{gifted}/gift", new { quantity = 1, reason = "House" }, await Token(f.Till2, Floor.SupervisorPin, "order.gift"));
        var added = Unsent(await Server.Json(boss.PostAsJsonAsync(t + "/lines", beer with { quantity = 2 })));
        // The two new Tuskers are added as a line of their own instead of joining the gifted one,
        // so the unsent lines are quantity 1 gifted and quantity 2 not gifted.
        Assert.Equal([(1m, true), (2m, false)], added.Select(l => (l.GetProperty("quantity").GetDecimal(), l.GetProperty("isGift").GetBoolean())).Order());
        // Changing the quantity of a gifted line is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(boss.PatchAsJsonAsync($"{t}/lines/{gifted}", new { quantity = 5 }))).Status);
    }

    /// <summary>
    /// A ticket can move to a free table but not onto another waiter's, and two tickets on one
    /// table merge into the older one, carrying over a payment already taken.
    /// </summary>
    [Fact]
    public async Task A_ticket_moves_to_a_table_that_is_not_another_waiters_and_tickets_on_one_table_merge_into_the_oldest()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var first = await f.Start(waiter, "T 1", ("Tusker", 1));
        var second = await f.Start(waiter, "T 1", ("Chips", 2));
        // The other waiter's ticket on T 3 makes that table taken for this waiter.
        await f.Start(await server.SignIn(f.Till1, Floor.OtherWaiterPin), "T 3", ("Tusker", 1));
        var a = $"/api/pos/tickets/{first.GetProperty("id")}";

        Assert.Equal("table_taken", (await Problem(waiter.PostAsJsonAsync(a + "/move", new { toTableId = f.Tables["T 3"] }))).Code);
        Assert.Equal(f.Tables["T 2"], (await Server.Json(waiter.PostAsJsonAsync(a + "/move", new { toTableId = f.Tables["T 2"] }))).GetProperty("tableId").GetGuid());
        var ids = new[] { first.GetProperty("id").GetGuid(), second.GetProperty("id").GetGuid() };
        // The two tickets now sit on T 2 and T 1, and the merge is refused while they are on
        // different tables.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(waiter.PostAsJsonAsync("/api/pos/tickets/merge", new { ticketIds = ids, intoTicketId = ids[0] }))).Status);
        await Server.Ok(waiter.PostAsJsonAsync(a + "/move", new { toTableId = f.Tables["T 1"] }));
        // After the move back both are on T 1, but merging into the second, newer ticket is also
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Problem(waiter.PostAsJsonAsync("/api/pos/tickets/merge", new { ticketIds = ids, intoTicketId = ids[1] }))).Status);
        // The waiter releases the second ticket's lock so the cashier can lock it and take a 100
        // cash payment on an open shift.
        await Server.Ok(waiter.DeleteAsync($"/api/pos/tickets/{ids[1]}/lock"));
        var cashier = await server.SignIn(f.Till1, Floor.CashierPin);
        await Server.Ok(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 0 } }));
        await Server.Ok(cashier.PostAsync($"/api/pos/tickets/{ids[1]}/lock", null));
        await Server.Ok(cashier.PostAsJsonAsync($"/api/pos/tickets/{ids[1]}/payments", new { type = "Cash", tendered = 100 }));
        await Server.Ok(cashier.DeleteAsync($"/api/pos/tickets/{ids[1]}/lock"));
        var merged = await Server.Json(waiter.PostAsJsonAsync("/api/pos/tickets/merge", new { ticketIds = ids, intoTicketId = ids[0] }));

        // The merged total is 350 + 2 × 200 = 750, and the 100 paid on the merged-in ticket leaves
        // 650 remaining on the survivor.
        Assert.Equal(750m, merged.GetProperty("total").GetDecimal());
        Assert.Equal(650m, (await Server.Json(waiter.GetAsync($"/api/pos/tickets/{ids[0]}"))).GetProperty("remaining").GetDecimal());
        Assert.Equal("Merged", (await Server.Json(waiter.GetAsync($"/api/pos/tickets/{ids[1]}"))).GetProperty("status").GetString());
        // After the merge, T 1's tile lists only the surviving ticket; the other is kept with
        // status Merged.
        var tile = (await Server.Json(waiter.GetAsync($"/api/pos/tables?tableIds={f.Tables["T 1"]}"))).GetProperty("tables")[0];
        Assert.Equal([ids[0]], tile.GetProperty("tickets").EnumerateArray().Select(k => k.GetProperty("id").GetGuid()));
    }

    /// <summary>
    /// A waiter's remote approval request is pushed to the supervisor's hub connection and can be
    /// approved, rejected or cancelled by the waiter; one left unanswered for 31 minutes counts as
    /// expired.
    /// </summary>
    [Fact]
    public async Task A_remote_request_reaches_the_supervisor_who_approves_rejects_or_sees_it_cancelled_and_unanswered_requests_expire()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var boss = await server.SignIn(f.Till1, Floor.SupervisorPin);
        var heard = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var hub = server.Hub(Floor.DeviceToken(f.Till1), boss.DefaultRequestHeaders.Authorization!.Parameter);
        // The supervisor's hub is started before any request is made, so the approval.requested
        // event can't arrive before the handler is registered.
        hub.On<string, JsonElement>("event", (name, payload) => { if (name == "approval.requested") heard.TrySetResult(payload); });
        await hub.StartAsync();
        var ticket = await f.Start(waiter, "T 1", ("Tusker", 3));
        var id = ticket.GetProperty("id").GetGuid();
        await Server.Ok(waiter.PostAsync($"/api/pos/tickets/{id}/send", null));
        // Each call builds a Void request for one Tusker on the sent line, with its own reason.
        object Void(string reason) => new { kind = "Void", ticketId = id, lineId = Floor.Line(ticket, "Tusker"), payload = new { quantity = 1, reason } };

        Assert.Equal("Baraka", (await Server.Json(waiter.GetAsync("/api/pos/approvals/approvers?kind=Void")))[0].GetProperty("name").GetString());
        var asked = await Server.Json(waiter.PostAsJsonAsync("/api/pos/approvals", Void("Wrong item")));
        // A second identical request while the first is pending is refused with request_pending,
        // and a waiter may not ask for a Gift at all.
        Assert.Equal("request_pending", (await Problem(waiter.PostAsJsonAsync("/api/pos/approvals", Void("Wrong item")))).Code);
        Assert.Equal("permission_denied", (await Problem(waiter.PostAsJsonAsync("/api/pos/approvals",
            new { kind = "Gift", ticketId = id, lineId = Floor.Line(ticket, "Tusker"), payload = new { quantity = 1, reason = "House" } }))).Code);
        Assert.Equal("Void 1 × Tusker", (await heard.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("summary").GetString());
        Assert.True((await Server.Json(boss.GetAsync("/api/pos/approvals?status=pending")))[0].GetProperty("canDecide").GetBoolean());
        // Approving applies the void: 3 × 350 − 350 leaves 700, and the request records wasPoured
        // as sent in the body.
        var approved = await Server.Json(boss.PostAsJsonAsync($"/api/pos/approvals/{asked.GetProperty("id")}/approve", new { wasPoured = true }));
        Assert.Equal(("Approved", true), (approved.GetProperty("status").GetString(), approved.GetProperty("wasPoured").GetBoolean()));
        Assert.Equal(700m, (await Server.Json(waiter.GetAsync($"/api/pos/tickets/{id}"))).GetProperty("total").GetDecimal());
        Assert.Equal("already_decided", (await Problem(boss.PostAsync($"/api/pos/approvals/{asked.GetProperty("id")}/approve", null))).Code);

        var again = await Server.Json(waiter.PostAsJsonAsync("/api/pos/approvals", Void("Customer changed mind")));
        var rejected = await Server.Json(boss.PostAsJsonAsync($"/api/pos/approvals/{again.GetProperty("id")}/reject", new { note = "It was drunk" }));
        Assert.Equal(("Rejected", "It was drunk"), (rejected.GetProperty("status").GetString(), rejected.GetProperty("decisionNote").GetString()));
        var reprint = await Server.Json(waiter.PostAsJsonAsync("/api/pos/approvals", new { kind = "Reprint", ticketId = id, lineId = (Guid?)null, payload = new { } }));
        // Only the requester may cancel: the supervisor gets own_request, and the waiter's cancel
        // succeeds.
        Assert.Equal("own_request", (await Problem(boss.PostAsync($"/api/pos/approvals/{reprint.GetProperty("id")}/cancel", null))).Code);
        Assert.Equal("Cancelled", (await Server.Json(waiter.PostAsync($"/api/pos/approvals/{reprint.GetProperty("id")}/cancel", null))).GetProperty("status").GetString());

        var late = await Server.Json(waiter.PostAsJsonAsync("/api/pos/approvals", Void("Wrong item")));
        // Every request is moved 31 minutes into the past, which takes the one still pending out
        // of the pending list and makes approving it fail as already decided.
        await using (var scope = server.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().Database
                .ExecuteSqlRawAsync("UPDATE \"ApprovalRequests\" SET \"RequestedAt\" = \"RequestedAt\" - interval '31 minutes'");
        Assert.Equal(0, (await Server.Json(boss.GetAsync("/api/pos/approvals"))).GetArrayLength());
        Assert.Equal("already_decided", (await Problem(boss.PostAsync($"/api/pos/approvals/{late.GetProperty("id")}/approve", null))).Code);
        var decided = await Server.Json(waiter.GetAsync("/api/pos/approvals?status=decided"));
        // The four outcomes are sorted before comparison, so the order the server lists them in
        // doesn't matter.
        Assert.Equal(["Approved", "Cancelled", "Expired", "Rejected"], decided.EnumerateArray().Select(r => r.GetProperty("status").GetString()).Order());
    }

    /// <summary>
    /// Payments need the cashier's open shift; M-Pesa codes are checked, nothing may exceed what is
    /// left to pay, a removed payment frees its amount, and settling gives a receipt, change and
    /// one balanced journal entry.
    /// </summary>
    [Fact]
    public async Task A_ticket_is_paid_by_cash_m_pesa_and_card_and_settles_on_the_cashiers_shift_with_a_receipt_and_one_balanced_entry()
    {
        await using var server = new Server();
        var f = await Floor.Open(server);
        var waiter = await server.SignIn(f.Till2, Floor.WaiterPin);
        var ticket = await f.Start(waiter, "T 1", ("Tusker", 2), ("Chips", 4));
        var t = $"/api/pos/tickets/{ticket.GetProperty("id")}";
        await Server.Ok(waiter.PostAsync(t + "/send", null));
        await Server.Ok(waiter.DeleteAsync(t + "/lock"));
        var cashier = await server.SignIn(f.Till1, Floor.CashierPin);
        await Server.Ok(cashier.PostAsync(t + "/lock", null));
        // The cashier has no shift yet, so the first payment is refused with shift_required; a
        // shift with a null float is then opened.
        Assert.Equal("shift_required", (await Problem(cashier.PostAsJsonAsync(t + "/payments", new { type = "Cash", tendered = 100 }))).Code);
        await Server.Ok(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = (object?)null }));
        // brought-by lists who can be credited with bringing the ticket, with the opening waiter
        // as the default.
        var broughtBy = await Server.Json(cashier.GetAsync(t + "/brought-by"));
        Assert.Equal(("Wanjiru", true), (broughtBy[0].GetProperty("name").GetString(), broughtBy[0].GetProperty("isDefault").GetBoolean()));

        // "QWE123" is refused as an M-Pesa code, while the ten-character "QWE123RTYU" is accepted.
        Assert.Equal("mpesa_code_invalid", (await Problem(cashier.PostAsJsonAsync(t + "/payments", new { type = "Mpesa", amount = 500, mpesaCode = "QWE123" }))).Code);
        await Server.Ok(cashier.PostAsJsonAsync(t + "/payments", new { type = "Mpesa", amount = 500, mpesaCode = "QWE123RTYU" }));
        // After 500 by M-Pesa, 1000 is left on the 1500 ticket, so a card payment of 5000 is
        // refused and one of 300 is taken.
        Assert.Equal("over_remaining", (await Problem(cashier.PostAsJsonAsync(t + "/payments", new { type = "Card", amount = 5000, cardReference = "VISA-4411" }))).Code);
        var card = await Server.Json(cashier.PostAsJsonAsync(t + "/payments", new { type = "Card", amount = 300, cardReference = "VISA-4411" }));
        // With 700 still owed the ticket can't be settled; removing the card payment puts
        // remaining back to 1000.
        Assert.Equal("not_paid", (await Problem(cashier.PostAsync(t + "/settle", null))).Code);
        var removed = await Server.Json(cashier.DeleteAsync($"{t}/payments/{card.GetProperty("payments").EnumerateArray().First(p => p.GetProperty("type").GetString() == "Card").GetProperty("id")}"));
        Assert.Equal(1000m, removed.GetProperty("remaining").GetDecimal());
        await Server.Ok(cashier.PostAsJsonAsync(t + "/payments", new { type = "Card", amount = 300, cardReference = "VISA-4411" }));
        // Cash tendered 1000 against the 700 owed leaves 300 change; tendered is sent for cash
        // where amount is sent for the others.
        await Server.Ok(cashier.PostAsJsonAsync(t + "/payments", new { type = "Cash", tendered = 1000 }));
        var settled = await Server.Json(cashier.PostAsync(t + "/settle", null));

        // The first receipt on a fresh server is number 1; the total is 1500 and the change is
        // 1000 − 700 = 300.
        Assert.Equal((1L, 1500m, 300m), (settled.GetProperty("receiptNumber").GetInt64(), settled.GetProperty("total").GetDecimal(), settled.GetProperty("change").GetDecimal()));
        await using (var scope = server.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
            // SingleAsync shows the sale wrote exactly one journal entry, whose debits and credits
            // both sum to the 1500 total.
            var entry = await db.JournalEntries.Include(e => e.Lines).SingleAsync(e => e.SourceType == "Sale");
            Assert.Equal((1500m, 1500m), (entry.Lines.Sum(l => l.Debit), entry.Lines.Sum(l => l.Credit)));
        }
        Assert.Contains("Cash 1,000 - Change 300", await f.Slip("RECEIPT No. 1"));
        await Server.Ok(cashier.PostAsync(t + "/receipt/reprint", null));
        await f.Slip("COPY");
        Assert.Equal(1L, (await Server.Json(cashier.GetAsync("/api/pos/tickets/settled")))[0].GetProperty("receiptNumber").GetInt64());

        var next = $"/api/pos/tickets/{(await f.Start(cashier, "T 2", ("Chips", 1))).GetProperty("id")}";
        // An M-Pesa code already used on the settled ticket is refused on the next ticket.
        Assert.Equal("mpesa_code_used", (await Problem(cashier.PostAsJsonAsync(next + "/payments", new { type = "Mpesa", mpesaCode = "QWE123RTYU" }))).Code);
        var line = Floor.Line(await Server.Json(cashier.PostAsync(next + "/send", null)), "Chips");
        // A ticket whose sent line is not voided can't be closed as voided; after the approved
        // void of its only Chips it closes with status Cancelled.
        Assert.Equal("not_fully_voided", (await Problem(cashier.PostAsync(next + "/close-voided", null))).Code);
        await Call(cashier, HttpMethod.Post, $"{next}/lines/{line}/void", new { quantity = 1, reason = "Wrong item" }, await Token(f.Till1, Floor.SupervisorPin, "order.void"));
        await Server.Ok(cashier.PostAsync(next + "/close-voided", null));
        Assert.Equal("Cancelled", (await Server.Json(cashier.GetAsync(next))).GetProperty("status").GetString());
        // The voids report lists both the approved void on ticket 1002 and the receipt reprint on
        // ticket 1001, each with who did it, who approved it and the terminal.
        var voids = Calls.Lines(await Server.Json(f.Admin.PostAsJsonAsync("/api/admin/reports/voids/run", new { })));
        Assert.Contains(voids, l => l.Contains("|Void|1002|Chips|1|200|Wrong item|Achieng|Baraka|Counter|"));
        Assert.Contains(voids, l => l.Contains("|Reprint|1001|Receipt 1||||Achieng||Counter|"));
    }

    /// <summary>
    /// Reads the whole table list and returns the first row with that exact name, rowVersion and
    /// openTickets included.
    /// </summary>
    private static async Task<JsonElement> Table(HttpClient admin, string name) =>
        (await Server.Json(admin.GetAsync("/api/admin/tables"))).GetProperty("tables").EnumerateArray().First(t => t.GetProperty("name").GetString() == name);

    /// <summary>A supervisor's one-time approval, asked on a till with their PIN.</summary>
    internal static async Task<string> Token(HttpClient till, string pin, string permission) =>
        (await Server.Json(till.PostAsJsonAsync("/api/auth/approve", new { pin, permissionKey = permission }))).GetProperty("approvalToken").GetString()!;

    /// <summary>
    /// Builds the request by hand because the approval token travels in its own X-Approval-Token
    /// header; a null body sends no content and a null token sends no header.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string url, object? body, string? approval)
    {
        var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        if (approval is not null) request.Headers.Add("X-Approval-Token", approval);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Like Send, but the call must succeed, and its JSON body is returned.
    /// </summary>
    private static Task<JsonElement> Call(HttpClient client, HttpMethod method, string url, object? body, string? approval) =>
        Server.Json(Send(client, method, url, body, approval));

    /// <summary>A refused call: its status, its error code and the whole problem.</summary>
    private static async Task<(HttpStatusCode Status, string? Code, JsonElement Body)> Problem(Task<HttpResponseMessage> call)
    {
        // The call must fail, and its body must be JSON; a problem with no code property gives a
        // null Code.
        var response = await call;
        Assert.False(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri} succeeded");
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (response.StatusCode, body.TryGetProperty("code", out var code) ? code.GetString() : null, body);
    }

    /// <summary>
    /// Polls at most 100 times, 100 ms apart, about ten seconds in all, then asserts on one last
    /// call, so a condition that becomes true only at the end still passes.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    /// <summary>
    /// A business taken through setup with what a service day needs: a menu (Tusker 350, Chips 200, Nyama Choma 800
    /// with a required Doneness choice, Well done +50), one printer both tills print bills and slips on, two paired
    /// tills selling Tusker's stock from the Bar, four waiters, cashiers and supervisors, and the tables T 1 to T 4.
    /// </summary>
    internal sealed class Floor
    {
        /// <summary>
        /// OwnerPin is the PIN given to the owner in Server.SetUp; the others are the starting PINs
        /// of the four staff made in Open.
        /// </summary>
        public const string OwnerPin = "2580", WaiterPin = "1357", OtherWaiterPin = "2468", CashierPin = "1122", SupervisorPin = "9090";
        public required Server Server;
        public required HttpClient Admin, Till1, Till2;
        public required Guid Terminal1, Terminal2, Area, StockItem;
        /// <summary>
        /// Keyed by the names used in Open: item and option names, and table names such as "T 1".
        /// </summary>
        public readonly Dictionary<string, Guid> Items = [], Options = [], Tables = [];

        /// <summary>
        /// The order matters: setup gives the admin client, the tills must be paired before the
        /// terminal list is updated, and the area must exist before quick-add puts tables in it.
        /// </summary>
        public static async Task<Floor> Open(Server server, bool openDay = true)
        {
            var admin = await server.SetUp();
            // Till 1 is paired as Counter and till 2 as Garden; hub events and reports name the
            // terminal by these.
            var (till1, terminal1) = await server.Pair(admin, "Counter");
            var (till2, terminal2) = await server.Pair(admin, "Garden");
            var area = await Server.Json(admin.PostAsJsonAsync("/api/admin/tables/areas", new { name = "Main", sortOrder = 1, active = true }));
            var f = new Floor
            {
                Server = server, Admin = admin, Till1 = till1, Till2 = till2, Terminal1 = terminal1, Terminal2 = terminal2, Area = area.GetProperty("id").GetGuid(),
                StockItem = (await Server.Json(admin.PostAsJsonAsync("/api/admin/stock/items",
                    new { name = "Tusker 500ml", category = "Beer", baseUnit = "Bottle", packs = Array.Empty<object>(), active = true, reorderLevels = new { } }))).GetProperty("id").GetGuid(),
            };
            var menu = await Server.Json(admin.GetAsync("/api/admin/menu"));
            // Every item is priced on the default price list, so a terminal with no price list of
            // its own sells at these prices.
            var list = menu.GetProperty("priceLists").EnumerateArray().First(l => l.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
            var category = (await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "Bar and grill" }))).GetProperty("id").GetGuid();
            // Each item has to be created before its price can be set, since the price update
            // needs the id and rowVersion the create returns.
            foreach (var (name, price) in new[] { ("Tusker", 350), ("Chips", 200), ("Nyama Choma", 800) })
            {
                var item = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/items",
                    new { name, shortName = "", categoryId = category, vatRate = (decimal?)null, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() }));
                f.Items[name] = item.GetProperty("id").GetGuid();
                await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{f.Items[name]}/prices",
                    new { prices = new Dictionary<Guid, decimal> { [list] = price }, allowZero = false, rowVersion = item.GetProperty("rowVersion").GetInt64() }));
            }
            // minSelect and maxSelect of 1 make Doneness a single required choice for Nyama Choma
            // alone.
            var group = (await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/groups", new
            {
                name = "Doneness", minSelect = 1, maxSelect = 1, sortOrder = 1, active = true, categoryIds = Array.Empty<Guid>(), itemIds = new[] { f.Items["Nyama Choma"] },
                options = new[] { new { id = (Guid?)null, name = "Medium", sortOrder = 1 }, new { id = (Guid?)null, name = "Well done", sortOrder = 2 } },
            }))).GetProperty("id").GetGuid();
            // Option ids are read back from the saved group because the create was sent with null
            // option ids.
            var saved = (await Server.Json(admin.GetAsync("/api/admin/menu"))).GetProperty("groups").EnumerateArray().Single(g => g.GetProperty("id").GetGuid() == group);
            foreach (var option in saved.GetProperty("options").EnumerateArray()) f.Options[option.GetProperty("name").GetString()!] = option.GetProperty("id").GetGuid();
            // Only Well done gets an add-on price, +50, so Medium adds nothing.
            await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/groups/{group}/prices",
                new { addOns = new Dictionary<Guid, decimal> { [f.Options["Well done"]] = 50 }, rowVersion = saved.GetProperty("rowVersion").GetInt64() }));

            // The recipe takes one Bottle of the stock item for each Tusker sold.
            await Server.Ok(admin.PutAsJsonAsync($"/api/admin/stock/recipes/{f.Items["Tusker"]}", new { lines = new[] { new { stockItemId = f.StockItem, quantity = 1, unit = "Bottle" } } }));
            await Server.Ok(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Bar", active = true }));
            // The first location listed is used as Bar, the only one created here.
            var bar = (await Server.Json(admin.GetAsync("/api/admin/stock/locations/all")))[0].GetProperty("id").GetGuid();
            var printer = (await Server.Json(admin.PostAsJsonAsync("/api/admin/printers", new
            {
                name = "Bar printer", connectionMode = "Network9100", address = "127.0.0.1:9100", owningTerminalId = (Guid?)null,
                paperWidthMm = 80, cutAfterSlip = true, openDrawerOnReceipt = false, active = true,
            }))).GetProperty("id").GetGuid();
            // Each terminal is updated with the rowVersion it was listed with, pointing both
            // dispense and receipt printing at the one printer and selling from the Bar location.
            foreach (var terminal in (await Server.Json(admin.GetAsync("/api/admin/terminals"))).EnumerateArray())
                await Server.Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{terminal.GetProperty("id")}", new
                {
                    name = terminal.GetProperty("name").GetString(), priceListId = (Guid?)null, dispensePrinterId = printer, dispenseHeader = (string?)null,
                    receiptPrinterId = printer, active = true, rowVersion = terminal.GetProperty("rowVersion").GetInt64(), sellsFromLocationId = bar,
                }));

            // Looks up the role id for each person by its system key before adding them; the
            // permissions grid is read again on each pass.
            foreach (var (name, role, pin) in new[] { ("Wanjiru", "waiter", WaiterPin), ("Otieno", "waiter", OtherWaiterPin), ("Achieng", "cashier", CashierPin), ("Baraka", "supervisor", SupervisorPin) })
            {
                var grid = await Server.Json(admin.GetAsync("/api/admin/permissions"));
                var roleId = grid.GetProperty("roles").EnumerateArray().First(r => r.GetProperty("systemKey").GetString() == role).GetProperty("id").GetGuid();
                // A supervisor also uses the admin site, so the role wants a password there.
                await Server.Ok(admin.PostAsJsonAsync("/api/admin/staff", new { name, roleId, startingPin = pin, adminPassword = role == "supervisor" ? "baraka-signs-off-2026" : "" }));
            }
            // Quick-add from 1 to 4 with prefix "T" gives the names T 1 to T 4 that the tests look
            // up.
            await Server.Ok(admin.PostAsJsonAsync("/api/admin/tables/quick-add", new { @from = 1, to = 4, areaId = f.Area, prefix = "T" }));
            foreach (var table in (await Server.Json(admin.GetAsync("/api/admin/tables"))).GetProperty("tables").EnumerateArray())
                f.Tables[table.GetProperty("name").GetString()!] = table.GetProperty("id").GetGuid();
            // The day is opened on till 1 by the supervisor when asked, so most tests can take
            // orders at once.
            if (openDay) await Server.Ok((await server.SignIn(till1, SupervisorPin)).PostAsync("/api/day/open", null));
            return f;
        }

        /// <summary>
        /// Creates a ticket on the named table with one line for each item and quantity, using the
        /// ids recorded by Open.
        /// </summary>
        public async Task<JsonElement> Start(HttpClient waiter, string table, params (string Item, decimal Quantity)[] lines) =>
            await Server.Json(waiter.PostAsJsonAsync("/api/pos/tickets",
                new { tableId = Tables[table], lines = lines.Select(l => new { menuItemId = Items[l.Item], quantity = l.Quantity }) }));

        /// <summary>
        /// Skips lines in other statuses, such as voided ones, so the first New or Printed line of
        /// that name is taken.
        /// </summary>
        public static JsonElement Find(JsonElement ticket, string name) => ticket.GetProperty("lines").EnumerateArray()
            .First(l => l.GetProperty("name").GetString() == name && l.GetProperty("status").GetString() is "New" or "Printed");

        public static Guid Line(JsonElement ticket, string name) => Find(ticket, name).GetProperty("id").GetGuid();

        /// <summary>
        /// Single fails unless the till's client holds exactly one device token header.
        /// </summary>
        public static string DeviceToken(HttpClient till) => till.DefaultRequestHeaders.GetValues("X-Device-Token").Single();

        /// <summary>Waits for a slip holding <paramref name="text"/> to come out of the printer (a file, here); returns its text.</summary>
        public async Task<string> Slip(string text)
        {
            // The folder is the printing output directory that Server sets up under its own
            // temporary folder.
            var folder = Path.Combine(Server.Folder, "print-output");
            string? found = null;
            // Files are sorted by path and the last match wins, so the newest slip holding the
            // text is returned; bytes are read as Latin-1 so each byte becomes one character.
            await Until(() => Task.FromResult((found = (Directory.Exists(folder) ? Directory.GetFiles(folder) : []).Order()
                .Select(p => (Name: Path.GetFileName(p), Text: Encoding.Latin1.GetString(File.ReadAllBytes(p))))
                .LastOrDefault(s => s.Text.Contains(text) || s.Name.Contains($"-{text}-")).Text) is not null));
            return found!;
        }

        /// <summary>
        /// True only once the job's row has status Sent, which is what the retry test waits for.
        /// </summary>
        public async Task<bool> JobSent(Guid job)
        {
            await using var scope = Server.Services.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().PrintJobs.AnyAsync(j => j.Id == job && j.Status == PrintJobStatus.Sent);
        }

        /// <summary>What the ledger holds on one side of an account.</summary>
        public async Task<decimal> Posted(string account, bool debit)
        {
            // Sums one side of every journal line whose account has the given code; with no such
            // lines the sum is 0.
            await using var scope = Server.Services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
            var lines = db.JournalLines.Where(l => db.LedgerAccounts.Any(a => a.Id == l.AccountId && a.Code == account));
            return debit ? await lines.SumAsync(l => l.Debit) : await lines.SumAsync(l => l.Credit);
        }
    }
}

/// <summary>The rules under the service day that need the database: pricing choices, a shift's figures, numbering and row locks.</summary>
public sealed class ServiceDayRuleTests(ServiceDayRuleTests.Shop shop) : IClassFixture<ServiceDayRuleTests.Shop>
{
    /// <summary>
    /// One Server and Floor serve every test in the class; the day is left closed, and numbers and
    /// rows written by one test stay for the next.
    /// </summary>
    public sealed class Shop : IAsyncLifetime
    {
        public readonly Server Server = new();
        internal ServiceDayJobTests.Floor Floor = null!;
        public async Task InitializeAsync() => Floor = await ServiceDayJobTests.Floor.Open(Server, openDay: false);
        public async Task DisposeAsync() => await Server.DisposeAsync();
    }

    /// <summary>
    /// Each test takes its own service scope, so its database context and services are separate
    /// from the other tests'.
    /// </summary>
    private AsyncServiceScope Scope() => shop.Server.Services.CreateAsyncScope();

    /// <summary>
    /// Prices on terminal 1, which has the default list: a duplicated option is counted once (800 +
    /// 50 = 850), two Doneness options break its maximum, none breaks its minimum, and an option
    /// from another item's group is refused.
    /// </summary>
    [Theory]
    [InlineData("Nyama Choma", "", 0, "Doneness · choose 1")]
    [InlineData("Nyama Choma", "Medium,Well done", 0, "Doneness · choose 1")]
    [InlineData("Nyama Choma", "Well done", 850, null)]
    [InlineData("Nyama Choma", "Well done,Well done", 850, null)]
    [InlineData("Tusker", "Medium", 0, "isn't available for Tusker")]
    [InlineData("Tusker", "", 350, null)]
    public async Task The_pricer_holds_each_choice_group_to_its_minimum_and_maximum_and_adds_the_chosen_prices(string item, string options, decimal price, string? refusal)
    {
        await using var scope = Scope();
        // The pricer is built for one terminal, so it uses that terminal's price list.
        var pricer = await scope.ServiceProvider.GetRequiredService<MenuPricing>().For(shop.Floor.Terminal1, default);
        // The option names are split on commas with empty entries dropped, so "" means no choices.
        var chosen = options.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(o => shop.Floor.Options[o]).ToList();
        var priced = pricer.Price(shop.Floor.Items[item], chosen, default);

        // The priced task is awaited only inside each branch, so a refusal raised as a
        // DomainException is caught by ThrowsAsync and its message checked.
        if (refusal is null) Assert.Equal(price, (await priced).UnitPrice);
        else Assert.Contains(refusal, (await Assert.ThrowsAsync<DomainException>(() => priced)).Message);
    }

    /// <summary>
    /// Payments and drawer movements for a new shift id are written straight to the database, and
    /// ShiftReader's figures are checked against them.
    /// </summary>
    [Fact]
    public async Task A_shifts_figures_count_its_payments_but_not_removed_ones_and_its_drawer_movements_by_kind()
    {
        var shift = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        await using var scope = Scope();
        var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
        var ticket = new Ticket { Number = 9001, OpenedByUserId = Guid.NewGuid(), OpenedAt = now, TerminalId = Guid.NewGuid(), WorkPeriodId = Guid.NewGuid() };
        // Each payment is tied to the test's ticket and shift; payments are Pending unless a
        // status is given, and an M-Pesa payment with no code keeps MpesaCode null.
        Payment Paid(PaymentType type, decimal amount, string? code = null, PaymentStatus status = PaymentStatus.Pending) => new()
        {
            TicketId = ticket.Id, Type = type, Amount = amount, MpesaCode = code!, Status = status, ShiftId = shift, TakenByUserId = ticket.OpenedByUserId,
            BroughtByUserId = ticket.OpenedByUserId, TerminalId = ticket.TerminalId, WorkPeriodId = ticket.WorkPeriodId, TakenAt = now,
        };
        DrawerMovement Moved(DrawerMovementKind kind, decimal amount, string? category = null) =>
            new() { ShiftId = shift, Kind = kind, Amount = amount, CategoryName = category, At = now };
        db.Tickets.Add(ticket);
        // Cash counts 500 pending plus 50 final, making 550, while the 200 removed one is left
        // out; M-Pesa is 300 with a code and 100 without.
        db.Payments.AddRange(Paid(PaymentType.Cash, 500), Paid(PaymentType.Cash, 200, status: PaymentStatus.Removed), Paid(PaymentType.Cash, 50, status: PaymentStatus.Final),
            Paid(PaymentType.Mpesa, 300, "QWE123RTYU"), Paid(PaymentType.Mpesa, 100), Paid(PaymentType.Card, 250));
        // The three pay-outs total 100 and the drop is 400; only one pay-out has a category.
        db.DrawerMovements.AddRange(Moved(DrawerMovementKind.PayOut, 50), Moved(DrawerMovementKind.PayOut, 30, "Ice"),
            Moved(DrawerMovementKind.PayOut, 20), Moved(DrawerMovementKind.Drop, 400));
        await db.SaveChangesAsync();

        var figures = await scope.ServiceProvider.GetRequiredService<ShiftReader>().Figures(shift, default);

        // The payment, pay-out and drop totals follow from the rows above: 550, 50 + 30 + 20 =
        // 100, and 400.
        Assert.Equal((550m, 100m, 400m), (figures.CashSettled, figures.PayOuts, figures.Drops));
        Assert.Equal((2, 400m, 1, 100m, 1, 250m), (figures.MpesaCount, figures.MpesaTotal, figures.MpesaNoCodeCount, figures.MpesaNoCodeTotal, figures.CardCount, figures.CardTotal));
        // The two pay-outs with no category are grouped as Other: 50 + 20 = 70.
        Assert.Equal([("Ice", 30m), ("Other", 70m)], figures.PayOutsByCategory.OrderBy(p => p.Reference));
        // Expected cash from a 1000 float is 1000 + 550 − 100 − 400 = 1050.
        Assert.Equal(1050m, figures.Expected(1000m));
    }

    /// <summary>
    /// Outside training each call takes the next value, so the second ticket and receipt numbers
    /// are one higher; in training mode the same numbers come back twice.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Ticket_and_receipt_numbers_count_up_from_their_sequences_or_in_training_from_what_is_stored(bool training)
    {
        await using var scope = Scope();
        scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().TrainingMode = training;
        // Lower bounds are checked instead of exact values, because the shared server's numbers
        // may already have been used by other tests.
        var numbers = scope.ServiceProvider.GetRequiredService<ITicketDatabase>();

        var (ticket, receipt) = (await numbers.NextNumber(default), await numbers.NextReceiptNumber(default));

        Assert.True(ticket >= 1001 && receipt >= 1);
        if (training) Assert.Equal((ticket, receipt), (await numbers.NextNumber(default), await numbers.NextReceiptNumber(default)));
        else Assert.Equal((ticket + 1, receipt + 1), (await numbers.NextNumber(default), await numbers.NextReceiptNumber(default)));
    }

    /// <summary>
    /// Locking ticket rows holds them until the transaction commits: a NOWAIT lock from another
    /// context fails with PostgreSQL's lock_not_available state (55P03) and succeeds after the
    /// commit.
    /// </summary>
    [Fact]
    public async Task Locked_ticket_rows_stay_locked_to_other_transactions_until_the_lock_holder_commits()
    {
        var now = DateTimeOffset.UtcNow;
        // The ticket is written and committed first, so the other context can see the row it tries
        // to lock.
        var ticket = new Ticket { Number = 9002, OpenedByUserId = Guid.NewGuid(), OpenedAt = now, TerminalId = Guid.NewGuid(), WorkPeriodId = Guid.NewGuid() };
        await using var holder = Scope();
        var db = holder.ServiceProvider.GetRequiredService<JalnovoDbContext>();
        db.Tickets.Add(ticket);
        await db.SaveChangesAsync();
        await using var other = Scope();
        var second = other.ServiceProvider.GetRequiredService<JalnovoDbContext>();
        // NOWAIT makes the second lock fail at once instead of blocking until the holder commits.
        Task<int> TryLock() => second.Database.ExecuteSqlRawAsync("SELECT \"Id\" FROM \"Tickets\" WHERE \"Id\" = {0} FOR UPDATE NOWAIT", ticket.Id);

        await using (var tx = await db.Database.BeginTransactionAsync())
        {
            // The same id is given twice and the lock still succeeds.
            await holder.ServiceProvider.GetRequiredService<ITicketDatabase>().LockRows([ticket.Id, ticket.Id], default);
            Assert.Equal("55P03", (await Assert.ThrowsAsync<PostgresException>(TryLock)).SqlState);
            await tx.CommitAsync();
        }
        // After the commit the row is free, so the same lock now succeeds.
        await TryLock();
    }
}
