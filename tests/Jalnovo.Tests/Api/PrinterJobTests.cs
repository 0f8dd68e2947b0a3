/*
 * Tests printer administration, test prints, printing of tickets, shifts and reports, failed-job
 * handling and printer health through the HTTP API, plus two unit checks on address rules and
 * retry backoff. Most tests build a Server, run setup to get the owner's admin client, pair a
 * till, then call endpoints through the small helpers below. NetworkPrinter is a loopback TCP
 * listener that stands in for a receipt printer, and Till attaches handlers to a hub connection
 * that stand in for a till. Printing happens in the background after a request returns, so the
 * tests poll with Until rather than checking at once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jalnovo.Application.Printers;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;
using Jalnovo.Infrastructure.Printing;

namespace Jalnovo.Tests.Api;

/// <summary>Printer admin, test prints, print dispatch, job admin and printer health, through HTTP (#16). Server sets
/// Jalnovo:Printing:Transport = File; network and till printing want Real, so those tests start the server through
/// <see cref="Real"/> (the same server and database, taken through setup the same way).</summary>
public sealed class PrinterJobTests
{
    /// <summary>A network receipt printer on 127.0.0.1, as stubs/ReceiptPrinter: keeps the bytes of each job.</summary>
    private sealed class NetworkPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, so several printers can run at once,
        /// as in the health test; Address reads the chosen port back after Start.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled by the accept loop on a thread-pool task while the test thread reads it; the loop
        /// locks on the list itself when adding.
        /// </summary>
        public readonly List<string> Jobs = [];

        public readonly string Address;

        public NetworkPrinter()
        {
            listener.Start();
            Address = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            // Each accepted connection is one job: CopyToAsync reads until the sender closes its
            // side, so a job is everything written before the close.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var bytes = new MemoryStream();
                    await client.GetStream().CopyToAsync(bytes);
                    // Latin1 maps every byte to one char, so ESC/POS control bytes such as ESC @
                    // come through intact and can be matched as "\x1b@".
                    lock (Jobs) Jobs.Add(Encoding.Latin1.GetString(bytes.ToArray()));
                }
            });
        }

        /// <summary>
        /// Once the listener is stopped the port refuses connections, which the check and health
        /// tests expect as "Connection refused".
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// Request body for creating or updating a printer, with camelCase names to match the API.
    /// rowVersion 0 matches a newly created printer, so the first update succeeds and returns 1;
    /// sending 0 again is stale and gets 409.
    /// </summary>
    private static object Body(string name, string mode, string address, Guid? terminal = null, int paper = 80, long rowVersion = 0) => new
    {
        name, connectionMode = mode, address, owningTerminalId = terminal, paperWidthMm = paper,
        cutAfterSlip = true, openDrawerOnReceipt = false, active = true, rowVersion,
    };

    private static async Task<Guid> Printer(HttpClient admin, string name, string mode, string address, Guid? terminal = null) =>
        (await Server.Json(admin.PostAsJsonAsync("/api/admin/printers", Body(name, mode, address, terminal)))).GetProperty("id").GetGuid();

    /// <summary>
    /// Status defaults to Failed, the list the failure test looks at most.
    /// </summary>
    private static async Task<List<JsonElement>> Jobs(HttpClient admin, Guid printer, string status = "Failed") =>
        (await Server.Json(admin.GetAsync($"/api/admin/printers/{printer}/jobs?status={status}"))).EnumerateArray().ToList();

    /// <summary>
    /// The response body goes into the assertion message, so a wrong status shows the server's
    /// reply; the returned text is the body's "error" property.
    /// </summary>
    private static async Task<string> Refused(Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// Checks the condition first, then fails with "timed out" only if it is still false after the
    /// deadline, waiting 200 ms between tries.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>The server with Jalnovo:Printing:Transport = Real, taken through setup; returns it with the owner's
    /// admin-site client.</summary>
    private static async Task<(WebApplicationFactory<Jalnovo.Api.Program> Real, HttpClient Admin)> Real(Server server)
    {
        // The setting is applied to a derived factory, and SetUp gets that factory as host so
        // setup runs against it rather than the File-transport default.
        var real = server.WithWebHostBuilder(b => b.UseSetting("Jalnovo:Printing:Transport", "Real"));
        return (real, await server.SetUp(host: real));
    }

    /// <summary>A till on the live hub, as stubs/Till: keeps what it is asked to print and the events it gets.</summary>
    private static HubConnection Till(HubConnection hub, List<string> printed, List<string> events)
    {
        // Each print is recorded as the address, a space, then the payload as Latin1. Replying
        // null is how the tests' till answers a print; with it the retried USB jobs reach Sent.
        hub.On<string, byte[], string?>("print", (address, bytes) =>
        {
            lock (printed) printed.Add(address + " " + Encoding.Latin1.GetString(bytes));
            return Task.FromResult<string?>(null);
        });
        // Events are recorded as name, a space, then the payload's JSON text, matched later as
        // "printer.status {...}".
        hub.On<string, JsonElement>("event", (name, payload) => { lock (events) events.Add(name + " " + payload); });
        return hub;
    }

    [Fact]
    public async Task Printer_admin_saves_printers_checked_by_name_paper_address_and_row_version_and_checks_them()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        // Only the terminal id is kept; it becomes the owning terminal of the USB printer.
        var (_, counter) = await server.Pair(admin, "Counter");
        var printer = new NetworkPrinter();

        // The address is padded with spaces; the listing shows it without them, so the server
        // trims it.
        var kitchen = await Server.Json(admin.PostAsJsonAsync("/api/admin/printers", Body("Kitchen", "Network9100", $" {printer.Address} ")));
        await Printer(admin, "Counter USB", "ViaTerminal", "EPSON", counter);
        await Printer(admin, "Office", "WindowsShare", @"\\OFFICE-PC\Slip");
        var list = await Server.Json(admin.GetAsync("/api/admin/printers"));

        // Rows come back ordered by name, and connectionText is worded per connection mode, with
        // the terminal name for a USB printer.
        Assert.Equal([("Counter USB", "Via terminal (USB) · Counter"), ("Kitchen", "Network · " + printer.Address), ("Office", @"Windows share · \\OFFICE-PC\Slip")],
            list.EnumerateArray().Select(p => (p.GetProperty("name").GetString(), p.GetProperty("connectionText").GetString())));
        // "KITCHEN" clashes with "Kitchen", so name uniqueness ignores case.
        Assert.Equal("There is already a printer called KITCHEN.", await Refused(admin.PostAsJsonAsync("/api/admin/printers", Body("KITCHEN", "Network9100", "10.0.0.9")), HttpStatusCode.BadRequest));
        Assert.Equal("Paper is 58 or 80 mm.", await Refused(admin.PostAsJsonAsync("/api/admin/printers", Body("Bar", "Network9100", "10.0.0.9", paper: 76)), HttpStatusCode.BadRequest));
        // Port 70000 is beyond the largest TCP port, 65535.
        Assert.StartsWith("Enter the printer's IP address", await Refused(admin.PostAsJsonAsync("/api/admin/printers", Body("Bar", "Network9100", "10.0.0.9:70000")), HttpStatusCode.BadRequest));
        Assert.Equal("Choose the terminal the printer is plugged into.", await Refused(admin.PostAsJsonAsync("/api/admin/printers", Body("Bar", "ViaTerminal", "EPSON")), HttpStatusCode.BadRequest));

        var id = kitchen.GetProperty("id").GetGuid();
        // Also moves paper from 80 to 58 mm, one of the two allowed widths.
        var renamed = await Server.Json(admin.PutAsJsonAsync($"/api/admin/printers/{id}", Body("Kitchen 2", "Network9100", printer.Address, paper: 58)));
        Assert.Equal(("Kitchen 2", 58, 1L), (renamed.GetProperty("name").GetString(), renamed.GetProperty("paperWidthMm").GetInt32(), renamed.GetProperty("rowVersion").GetInt64()));
        Assert.StartsWith("This printer was changed by someone else.", await Refused(admin.PutAsJsonAsync($"/api/admin/printers/{id}", Body("Kitchen 3", "Network9100", printer.Address)), HttpStatusCode.Conflict));

        async Task<(bool, string)> Check(string mode, string address, Guid? terminal = null)
        {
            var result = await Server.Json(admin.PostAsJsonAsync("/api/admin/printers/check", new { connectionMode = mode, address, owningTerminalId = terminal }));
            return (result.GetProperty("reachable").GetBoolean(), result.GetProperty("message").GetString()!);
        }
        Assert.Equal((true, "Reachable"), await Check("Network9100", printer.Address));
        printer.Dispose();
        // The same address now refuses connections, and the message includes the socket error
        // text.
        Assert.Equal((false, $"The printer at {printer.Address} can't be reached: Connection refused"), await Check("Network9100", printer.Address));
        Assert.Equal((false, WindowsShareTransport.NeedsWindows), await Check("WindowsShare", @"\\OFFICE-PC\Slip"));
        // No hub connection is open for the counter till in this test, so it counts as offline.
        Assert.Equal((false, "The terminal this printer is plugged into is offline."), await Check("ViaTerminal", "EPSON", counter));
        // A bare host name is refused; a share must be written as \\host\share.
        Assert.Equal((false, @"Enter the share name like \\COUNTER-A\TicketPrinter1."), await Check("WindowsShare", "OFFICE-PC"));
    }

    [Fact]
    public async Task Test_prints_from_the_admin_site_and_the_till_are_queued_and_land_in_the_output_folder_with_printing_to_files()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Counter");
        await Server.Staff(admin, "Otieno", "waiter", "1357");
        // The server writes to files here, so nothing connects to port 9; the address only shows
        // up in the test page text.
        var kitchen = await Printer(admin, "Kitchen", "Network9100", "127.0.0.1:9");

        var fromAdmin = await Server.Json(admin.PostAsync($"/api/admin/printers/{kitchen}/test", null));
        // PIN 2580 signs in the owner, who may send test prints from the till; the waiter below
        // may not and gets 403.
        var fromTill = await Server.Json((await server.SignIn(till, "2580")).PostAsync($"/api/printers/{kitchen}/test", null));
        var waiter = await (await server.SignIn(till, "1357")).PostAsync($"/api/printers/{kitchen}/test", null);

        Assert.Equal(HttpStatusCode.Forbidden, waiter.StatusCode);
        // Only the two permitted requests made jobs, so exactly two reach Sent.
        await Until(async () => (await Jobs(admin, kitchen, "Sent")).Count == 2);
        foreach (var job in new[] { fromAdmin, fromTill }.Select(j => j.GetProperty("printJobId").GetGuid()))
        {
            // The file name ends with the job id in "N" format, 32 hex digits without hyphens, so
            // each job matches exactly one file.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(server.Folder, "print-output"), $"*-Test-{job:N}.bin"));
            var text = Encoding.Latin1.GetString(File.ReadAllBytes(file));
            // "\x1b@" is ESC @, the ESC/POS initialise command that starts every slip.
            Assert.StartsWith("\x1b@", text);
            Assert.Contains("Printer test", text);
            Assert.Contains("Network - 127.0.0.1:9", text);
        }
    }

    [Fact]
    public async Task Tickets_shifts_and_reports_reach_a_network_printer_as_escpos()
    {
        await using var server = new Server();
        var (real, admin) = await Real(server);
        var (till, counter) = await server.Pair(admin, "Counter", real);
        await Server.Staff(admin, "Wanjiru", "cashier", "1357");
        using var printer = new NetworkPrinter();
        var kitchen = await Printer(admin, "Kitchen", "Network9100", printer.Address);
        // The row version of the only terminal is needed to update it.
        var terminal = (await Server.Json(admin.GetAsync("/api/admin/terminals")))[0];
        // Dispense and receipt printing both go to the one network printer, so every slip in this
        // test lands there.
        await Server.Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{counter}", new
        {
            name = "Counter", dispensePrinterId = kitchen, dispenseHeader = "BAR", receiptPrinterId = kitchen, active = true,
            rowVersion = terminal.GetProperty("rowVersion").GetInt64(),
        }));
        var category = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "Beers" }));
        // The first price list is taken as the one the items are priced in.
        var standard = (await Server.Json(admin.GetAsync("/api/admin/menu"))).GetProperty("priceLists")[0].GetProperty("id").GetGuid();
        var items = new List<Guid>();
        foreach (var (name, price) in new[] { ("Tusker", 300m), ("Pilsner", 280m) })
        {
            var item = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/items",
                new { name, shortName = "", categoryId = category.GetProperty("id").GetGuid(), active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() }));
            await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{item.GetProperty("id").GetGuid()}/prices",
                new { prices = new Dictionary<Guid, decimal?> { [standard] = price }, allowZero = false, rowVersion = item.GetProperty("rowVersion").GetInt64() }));
            items.Add(item.GetProperty("id").GetGuid());
        }
        var owner = await server.SignIn(till, "2580", real);
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        // Two of each item: 2 × 300 + 2 × 280 = 1,160, the total the bill and the sales-by-user
        // report are checked for.
        var ticket = (await Server.Json(owner.PostAsJsonAsync("/api/pos/tickets",
            new { customerName = "Otieno", lines = items.Select(i => new { menuItemId = i, quantity = 2m }) }))).GetProperty("id").GetGuid();
        // Sending the ticket makes the dispense slip with the "BAR" header; print-bill then makes
        // the bill.
        await Server.Ok(owner.PostAsync($"/api/pos/tickets/{ticket}/send", null));
        await Server.Ok(owner.PostAsync($"/api/pos/tickets/{ticket}/print-bill", null));
        var cashier = await server.SignIn(till, "1357", real);
        // The shift opens with a 1,000 float and is counted at 1,000.
        var shift = (await Server.Json(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 1000m } }))).GetProperty("id").GetGuid();
        await Server.Ok(cashier.PostAsJsonAsync($"/api/pos/shifts/{shift}/count", new { count = new { total = 1000m } }));
        // Closing the shift needs the owner's approval for day.open_close; the token returned is
        // sent in the X-Approval-Token header on later calls.
        var signOff = await Server.Json(cashier.PostAsJsonAsync("/api/auth/approve", new { pin = "2580", permissionKey = "day.open_close" }));
        cashier.DefaultRequestHeaders.Add("X-Approval-Token", signOff.GetProperty("approvalToken").GetString());
        await Server.Ok(cashier.PostAsync($"/api/pos/shifts/{shift}/close", null));
        await Server.Ok(admin.PostAsJsonAsync($"/api/admin/reports/sales-by-user/print?target=printer&printerId={kitchen}", new { }));

        // Four jobs are expected, dispense slip, bill, cash-up and sales report, and both the
        // server's Sent list and the bytes received must show all four.
        await Until(async () => (await Jobs(admin, kitchen, "Sent")).Count == 4 && printer.Jobs.Count == 4);
        Assert.All(printer.Jobs, job => Assert.StartsWith("\x1b@", job));
        Assert.Contains(printer.Jobs, job => job.Contains("BAR") && job.Contains("2 x Tusker") && job.Contains("2 x Pilsner"));
        Assert.Contains(printer.Jobs, job => job.Contains("BILL 1 - Ticket #1001") && job.Contains("KSh 1,160"));
        // The cash-up slip names the terminal, the cashier and the owner who approved it.
        Assert.Contains(printer.Jobs, job => job.Contains("CASH-UP - Counter - Wanjiru") && job.Contains("Signed off by Akinyi Odhiambo"));
        Assert.Contains(printer.Jobs, job => job.Contains("SALES BY USER") && job.Contains("Akinyi Odhiambo (Admin)              1,160"));
        var row = (await Server.Json(admin.GetAsync("/api/admin/printers")))[0];
        // Sending jobs successfully leaves the printer Online.
        Assert.Equal("Online", row.GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_till_printer_fails_while_the_till_is_offline_backs_off_to_failed_then_the_owner_retries_redirects_and_discards()
    {
        await using var server = new Server();
        var (real, admin) = await Real(server);
        var (till, counter) = await server.Pair(admin, "Counter", real);
        // The device token lets the test connect to the hub as this till later.
        var device = till.DefaultRequestHeaders.GetValues("X-Device-Token").First();
        var usb = await Printer(admin, "Counter USB", "ViaTerminal", "EPSON", counter);
        var office = await Printer(admin, "Office", "WindowsShare", @"\\OFFICE-PC\Slip");
        var tests = new List<Guid>();
        // Two test prints per printer: USB fails because no till is connected, Office because a
        // Windows share can't be reached on this host.
        foreach (var printer in new[] { usb, usb, office, office })
            tests.Add((await Server.Json(admin.PostAsync($"/api/admin/printers/{printer}/test", null))).GetProperty("printJobId").GetGuid());

        // A job still Queued with two attempts shows the backoff retrying before it gives up.
        await Until(async () => (await Jobs(admin, usb, "Queued")).Any(j => j.GetProperty("attempts").GetInt32() == 2));
        // 30 seconds, because the waits of 2, 4 and 8 seconds pass before the fourth attempt fails
        // each job.
        await Until(async () => (await Jobs(admin, usb)).Count + (await Jobs(admin, office)).Count == 4, 30);
        var failed = (await Jobs(admin, usb)).Concat(await Jobs(admin, office)).ToList();
        Assert.All(failed, j => Assert.Equal(PrintJob.MaxAttempts, j.GetProperty("attempts").GetInt32()));
        // Distinct keeps first-seen order, and the USB jobs come first in the list, so the till
        // error comes before the Windows one.
        Assert.Equal(["The terminal this printer is plugged into is offline.", WindowsShareTransport.NeedsWindows],
            failed.Select(j => j.GetProperty("error").GetString()).Distinct());
        var rows = await Server.Json(admin.GetAsync("/api/admin/printers"));
        // Both printers show Error with their two failed jobs each.
        Assert.Equal([("Error", 2), ("Error", 2)], rows.EnumerateArray().Select(p => (p.GetProperty("status").GetString(), p.GetProperty("failedJobs").GetInt32())));

        var (printed, events) = (new List<string>(), new List<string>());
        // With the till connected, USB printing now goes through to it.
        await using var hub = Till(server.Hub(device, host: real), printed, events);
        await hub.StartAsync();
        Assert.Equal("Say why this slip is being discarded.", await Refused(admin.PostAsJsonAsync($"/api/admin/print-jobs/{tests[2]}/discard", new { reason = " x " }), HttpStatusCode.BadRequest));
        // A random id names no printer, so the redirect is refused.
        Assert.Equal("Choose an active printer.", await Refused(admin.PostAsJsonAsync($"/api/admin/print-jobs/{tests[2]}/redirect", new { printerId = Guid.NewGuid() }), HttpStatusCode.BadRequest));
        await Server.Ok(admin.PostAsJsonAsync($"/api/admin/print-jobs/{tests[2]}/discard", new { reason = "Nobody is in the office" }));
        // The discard and the redirect handle the two Office jobs; the redirect sends the second
        // one to the USB printer.
        await Server.Ok(admin.PostAsJsonAsync($"/api/admin/print-jobs/{tests[3]}/redirect", new { printerId = usb }));
        await Server.Ok(admin.PostAsync($"/api/admin/print-jobs/{tests[0]}/retry", null));
        // The first USB job was already requeued by the single retry, so retry-all picks up only
        // the second one.
        var all = await Server.Json(admin.PostAsync($"/api/admin/printers/{usb}/jobs/retry-all", null));

        Assert.Equal(1, all.GetProperty("count").GetInt32());
        await Until(async () => (await Jobs(admin, usb, "Sent")).Count == 3);
        // Sent on USB holds both USB tests and the redirected Office job, but not the discarded
        // one.
        Assert.Equal(new[] { tests[0], tests[1], tests[3] }.Order(), (await Jobs(admin, usb, "Sent")).Select(j => j.GetProperty("id").GetGuid()).Order());
        Assert.Equal(3, printed.Count(p => p.StartsWith("EPSON \x1b@") && p.Contains("Printer test")));
        // The redirected slip keeps the Office text it was built with, so it still shows the
        // Windows share.
        Assert.Contains(printed, p => p.Contains(@"Windows share - \\OFFICE-PC\Slip"));
        Assert.Contains($"printer.status {{\"id\":\"{usb}\",\"status\":\"Online\"}}", events);
        Assert.Equal(tests[2], Assert.Single(await Jobs(admin, office, "Discarded")).GetProperty("id").GetGuid());
        // The first job is now Sent, and only Failed jobs accept retry, redirect or discard.
        Assert.Equal("Only failed jobs can be retried, moved or discarded.", await Refused(admin.PostAsync($"/api/admin/print-jobs/{tests[0]}/retry", null), HttpStatusCode.Conflict));
    }

    [Fact]
    public async Task The_health_monitor_marks_printers_online_or_error_publishes_it_and_health_reports_it()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, counter) = await server.Pair(admin, "Counter");
        using var up = new NetworkPrinter();
        // Started and at once stopped, so its address refuses connections.
        var down = new NetworkPrinter();
        down.Dispose();
        await Printer(admin, "Kitchen", "Network9100", up.Address);
        await Printer(admin, "Terrace", "Network9100", down.Address);
        await Printer(admin, "Office", "WindowsShare", @"\\OFFICE-PC\Slip");
        await Printer(admin, "Counter USB", "ViaTerminal", "EPSON", counter);
        var (printed, events) = (new List<string>(), new List<string>());
        // The till connects before the monitor runs, so the USB printer can be reached.
        await using var hub = Till(server.Hub(till.DefaultRequestHeaders.GetValues("X-Device-Token").Single()), printed, events);
        await hub.StartAsync();

        // The monitor looks once a minute; started again, it looks at once.
        var monitor = server.Services.GetServices<IHostedService>().OfType<PrinterHealthMonitor>().Single();
        await monitor.StopAsync(default);
        await monitor.StartAsync(default);
        // One printer.status event per printer, four in all.
        await Until(() => Task.FromResult(events.Count(e => e.StartsWith("printer.status")) == 4));

        var health = await Server.Json(admin.GetAsync("/api/health"));
        // Printers come back ordered by name, with lastError null for those that are Online.
        Assert.Equal([
            ("Counter USB", "Online", null), ("Kitchen", "Online", null),
            ("Office", "Error", WindowsShareTransport.NeedsWindows),
            ("Terrace", "Error", $"The printer at {down.Address} can't be reached: Connection refused")],
            health.GetProperty("printers").EnumerateArray().Select(p => (p.GetProperty("name").GetString(), p.GetProperty("status").GetString(), p.GetProperty("lastError").GetString())));
        // Checking the USB printer sends the till a print with an empty payload, recorded as the
        // address and a space.
        Assert.Equal("EPSON ", Assert.Single(printed));
    }

    [Theory]
    [InlineData("Network9100", "192.168.1.50", "192.168.1.50:9100")]
    [InlineData("Network9100", " 10.0.0.7:9101 ", "10.0.0.7:9101")]
    [InlineData("Network9100", ":9100", null)]
    [InlineData("Network9100", "10.0.0.7:0", null)]
    [InlineData("Network9100", "counter printer", null)]
    [InlineData("WindowsShare", @"\\A\B", @"\\A\B")]
    [InlineData("WindowsShare", @"\\A\", null)]
    [InlineData("WindowsShare", @"\A\B", null)]
    [InlineData("File", "", null)]
    public async Task A_typed_address_is_checked_against_the_connection_mode(string mode, string typed, string? stored)
    {
        // Nulls are passed for all four constructor arguments; these inputs are checked without
        // them.
        var admin = new PrinterAdmin(null!, null!, null!, null!);
        // No owning terminal and a default cancellation token. A bare IP gets port 9100 added,
        // spaces are trimmed, a missing host, port 0 or a name with spaces is refused, and File
        // mode takes no address.
        var valid = admin.ValidAddress(Enum.Parse<PrinterConnection>(mode), typed, null, default);
        // An invalid address makes the awaited task throw DomainException.
        if (stored is null) await Assert.ThrowsAsync<DomainException>(() => valid);
        else Assert.Equal(stored, await valid);
    }

    [Fact]
    public void A_failed_attempt_waits_2_4_then_8_seconds_and_the_fourth_fails_the_job_until_it_is_requeued()
    {
        // A fixed clock makes each wait exact.
        var now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var job = new PrintJob { NextAttemptAt = now };
        // Each failure doubles the wait from now, giving 2, 4 and 8 seconds. The fourth returns
        // true and marks the job Failed, leaving the 8 second time in place.
        var tries = Enumerable.Range(0, 4).Select(_ => (job.MarkAttemptFailed("Paper out", now), job.Status, (job.NextAttemptAt - now).TotalSeconds)).ToList();

        Assert.Equal([(false, PrintJobStatus.Queued, 2d), (false, PrintJobStatus.Queued, 4d), (false, PrintJobStatus.Queued, 8d), (true, PrintJobStatus.Failed, 8d)], tries);
        // Requeue sets attempts back to 0 and sets the next attempt time to the given value.
        job.Requeue(now.AddMinutes(5));
        Assert.Equal((PrintJobStatus.Queued, 0, now.AddMinutes(5)), (job.Status, job.Attempts, job.NextAttemptAt));
    }
}
