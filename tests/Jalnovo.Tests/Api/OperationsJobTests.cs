/*
 * Exercises the server's operational routes end to end. It covers backup settings, taking,
 * copying, range downloads, inspection and a restore under the maintenance gate, then update
 * checks and uploads against a loopback feed whose installer hand-off fails the test if anything
 * launches. It also covers health, the integrity check and the diagnostics zip, clock-driven
 * background jobs under a FakeTimeProvider, and idempotent replays. Helpers build the feed on a
 * free loopback port, the update package zip and a sale on the till, and Until polls for
 * background work while moving the fake clock on.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Updates;
using Jalnovo.Infrastructure.Persistence;
using Program = Jalnovo.Api.Program;

namespace Jalnovo.Tests.Api;

/// <summary>Backups, updates, health and diagnostics, background work and idempotent replays, as the admin site
/// and the tills use them.</summary>
public sealed class OperationsJobTests
{
    /// <summary>
    /// A backup is taken, copied, downloaded by range and inspected with its password. A restore
    /// then brings back the earlier business and staff and announces itself to a till listening
    /// over WebSockets.
    /// </summary>
    [Fact]
    public async Task Backups_are_taken_copied_downloaded_inspected_and_restored_while_the_gate_holds_everyone_else()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Bar 1");
        var copy = Path.Combine(server.Folder, "copy");

        // Each of the three invalid fields comes back named under errors.
        var wrong = await admin.PutAsJsonAsync("/api/admin/backups/settings", new { time = "5am", copyFolder = "copies", encrypt = true, password = "short" });
        Assert.Equal(["copyFolder", "password", "time"], (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errors").EnumerateObject().Select(p => p.Name).Order());
        // The first backup is unencrypted and the second is encrypted, so the list holds one of
        // each.
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/backups/settings", new { time = "05:00", copyFolder = copy, encrypt = false, password = "" }));
        await Server.Ok(admin.PostAsync("/api/admin/backups", null));
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/backups/settings", new { time = "05:00", copyFolder = copy, encrypt = true, password = "nyama-choma-99" }));
        var taken = await Server.Json(admin.PostAsync("/api/admin/backups", null));
        var name = taken.GetProperty("name").GetString()!;
        // Pins the backup file extension.
        Assert.EndsWith(".tausibak", name);     // the extension the installer's restore dialog lists

        var list = await Server.Json(admin.GetAsync("/api/admin/backups"));
        // Newest first: the encrypted backup, then the plain one.
        Assert.Equal([true, false], list.EnumerateArray().Select(b => b.GetProperty("encrypted").GetBoolean()));
        // Each backup was also copied to the copy folder.
        Assert.Equal(2, Directory.GetFiles(copy).Length);
        // A signed-in till can read the backup status too.
        Assert.Equal("ok", (await Server.Json((await server.SignIn(till, "2580")).GetAsync("/api/backups/status"))).GetProperty("state").GetString());
        // A Range of bytes 0–9 must return exactly the first ten bytes of the stored file.
        var part = new HttpRequestMessage(HttpMethod.Get, $"/api/admin/backups/{name}/download") { Headers = { Range = new(0, 9) } };
        var bytes = await (await admin.SendAsync(part)).Content.ReadAsByteArrayAsync();
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "backups", name))[..10], bytes);
        // Inspecting the encrypted backup with no password is refused with backup_password.
        var locked = await admin.PostAsJsonAsync($"/api/admin/backups/{name}/inspect", new { password = "" });
        Assert.Equal("backup_password", (await locked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        var inside = await Server.Json(admin.PostAsJsonAsync($"/api/admin/backups/{name}/inspect", new { password = "nyama-choma-99" }));
        // Inspection reads the business name stored inside the backup.
        Assert.Equal("Mama Oliech Bar", inside.GetProperty("business").GetString());

        // After the backup the shop is renamed and takes on a waiter; the restore takes both back.
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/settings", new { version = 0, values = new Dictionary<string, string> { ["business.name"] = "Kiboko Grill" } }));
        // Changes made after the backup, which the restore must undo.
        await Server.Staff(admin, "Otieno", "waiter", "4455");
        // Collects the names of the events the hub pushes to the till.
        var events = new List<string>();
        // Over WebSockets, as a till listens: one request that passed the gates before the restore began.
        var sockets = server.Server.CreateWebSocketClient();
        // The hub identifies the till by the device token passed in the query string.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(server.Server.BaseAddress, "/api/live?device=" + till.DefaultRequestHeaders.GetValues("X-Device-Token").Single()), o =>
        {
            (o.Transports, o.SkipNegotiation) = (Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets, true);
            o.WebSocketFactory = async (c, ct) => await sockets.ConnectAsync(c.Uri, ct);
        }).Build();
        hub.On<string, JsonElement>("event", (e, _) => { lock (events) events.Add(e); });
        await hub.StartAsync();
        // An empty confirmation doesn't match the business in the backup, so it is refused with
        // backup_other_business.
        var other = await admin.PostAsJsonAsync($"/api/admin/backups/{name}/restore", new { password = "nyama-choma-99", confirmBusiness = "" });
        Assert.Equal("backup_other_business", (await other.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // The confirmation still matches despite a leading space, a doubled space and lower case.
        await Server.Ok(admin.PostAsJsonAsync($"/api/admin/backups/{name}/restore", new { password = "nyama-choma-99", confirmBusiness = " mama  oliech bar" }));

        var staff = await Server.Json(admin.GetAsync("/api/admin/staff"));
        // The waiter added after the backup is gone, and the till's brand shows the backed-up name
        // again.
        Assert.DoesNotContain("Otieno", staff.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        Assert.Equal("Mama Oliech Bar", (await Server.Json(till.GetAsync("/api/brand"))).GetProperty("name").GetString());
        // A BeforeRestore backup was taken of the state that the restore replaced.
        Assert.Contains("BeforeRestore", (await Server.Json(admin.GetAsync("/api/admin/backups"))).EnumerateArray().Select(b => b.GetProperty("reason").ToString()));
        // The events arrive asynchronously, so Until waits for the last one before their order is
        // checked.
        await Until(() => Task.FromResult(events.Contains("server.restored")));
        // Only server.* events are compared: restoring came before restored.
        Assert.Equal(["server.restoring", "server.restored"], events.Where(e => e.StartsWith("server.")));
        // Holds the gate by hand: while the scope lasts, admin routes answer 503 maintenance but
        // /health still answers; disposing the scope lifts the gate.
        using (server.Services.GetRequiredService<MaintenanceGate>().Begin(BackupAdmin.RestoringMessage))
        {
            var held = await admin.GetAsync("/api/admin/backups");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, held.StatusCode);
            Assert.Equal("maintenance", (await held.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/health")).StatusCode);
        }
    }

    /// <summary>
    /// Update checks read a loopback feed, and both applying and uploading are refused unless the
    /// package verifies and, for an open day, unless forced with a confirmation. Tills read their
    /// own feed anonymously.
    /// </summary>
    [Fact]
    public async Task Server_updates_check_a_loopback_feed_and_refuse_what_does_not_verify_or_an_open_day_and_tills_get_their_feed()
    {
        await using var server = new Server();
        // The installer is three bytes, and its lower-case hex SHA-256 goes in the feed, so the
        // hash matches and only the signature fails.
        var installer = "abc"u8.ToArray();
        var url = FreeUrl();
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(installer));
        using var feed = Feed(url, new Dictionary<string, object>
        {
            ["/feed.json"] = new
            {
                version = "9.1.0", minimumTerminalVersion = "0.1.0", notes = "Faster bills",
                server = new Dictionary<string, object> { [Windows.Name] = new { url = url + "setup.exe", sha256 = sha, signature = Convert.ToBase64String(new byte[64]) } },
            },
            ["/setup.exe"] = installer,
        });
        // The terminal folder holds a 300-byte installer whose byte values count up from 0 and
        // wrap after 255, along with its manifest.
        var tills = Directory.CreateDirectory(Path.Combine(server.Folder, "terminal")).FullName;
        File.WriteAllBytes(Path.Combine(tills, "Till Setup 0.9.0.exe"), [.. Enumerable.Range(0, 300).Select(i => (byte)i)]);
        File.WriteAllText(Path.Combine(tills, "terminal.json"), """{"version":"0.9.0","notes":"Till fixes","file":"Till Setup 0.9.0.exe","signature":"c2ln"}""");
        // A derived host points updates at the loopback feed and the terminal folder and registers
        // the Windows installer hand-off.
        var host = server.WithWebHostBuilder(b => b.UseSetting("Jalnovo:Updates:FeedUrl", url + "feed.json").UseSetting("Jalnovo:Updates:TerminalFolder", tills)
            .ConfigureTestServices(s => s.AddSingleton<IUpdateInstaller>(new Windows(Path.Combine(server.Folder, "downloads")))));
        var admin = await server.SetUp(host: host);

        var info = await Server.Json(admin.GetAsync("/api/admin/system"));
        var check = await Server.Json(admin.GetAsync("/api/admin/system/updates"));
        // The hand-off reports its platform and no reason it can't install.
        Assert.Equal((Windows.Name, (string?)null), (info.GetProperty("platform").GetString(), info.GetProperty("cantInstallReason").GetString()));
        // The feed's 9.1.0 is offered, and no day is open yet.
        Assert.Equal(("9.1.0", true, false), (check.GetProperty("latest").GetString(), check.GetProperty("available").GetBoolean(), check.GetProperty("dayOpen").GetBoolean()));
        // Applying without force reaches verification and is refused with update_signature, since
        // the feed's signature doesn't verify.
        Assert.Equal("update_signature", await Code(admin.PostAsJsonAsync("/api/admin/system/updates/apply", new { force = false })));
        // A package whose installer isn't the bytes its manifest hashed, then one hashed right but signed by no publishing key.
        Assert.Equal("update_signature", await Code(Upload(admin, new string('0', 64), "")));
        // Even force with the confirmation doesn't get past a signature that doesn't verify.
        Assert.Equal("update_signature", await Code(Upload(admin, sha, Convert.ToBase64String(new byte[64]), "?force=true&confirm=UPDATE")));
        // Nothing that failed verification is left in the download folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Folder, "downloads")));

        // Pairs a till on the derived host and opens the day as the owner.
        var owner = await server.SignIn((await server.Pair(admin, "Bar 1", host)).Till, "2580", host);
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        Assert.True((await Server.Json(admin.GetAsync("/api/admin/system/updates"))).GetProperty("dayOpen").GetBoolean());
        // With the day open, force with a lower-case confirmation is still refused for the open
        // day.
        Assert.Equal("update_day_open", await Code(admin.PostAsJsonAsync("/api/admin/system/updates/apply", new { force = true, confirm = "update" })));
        // An upload without force is also held back by the open day.
        Assert.Equal("update_day_open", await Code(Upload(admin, sha, "", "?confirm=UPDATE")));
        // Force with the confirmation padded by spaces passes the day check and stops only at the
        // signature.
        Assert.Equal("update_signature", await Code(admin.PostAsJsonAsync("/api/admin/system/updates/apply", new { force = true, confirm = " UPDATE " })));

        // The terminal feed is read without signing in.
        var anonymous = host.CreateClient();
        var latest = await Server.Json(anonymous.GetAsync("/api/updates/terminal/latest.json"));
        Assert.Equal("0.9.0", latest.GetProperty("version").GetString());
        // The file URL comes from the windows-x86_64 platform entry.
        var file = latest.GetProperty("platforms").GetProperty("windows-x86_64").GetProperty("url").GetString()!;
        // Bytes 100–109 of the 300-byte file come back as 206 with the values 100 to 109.
        var part = await anonymous.SendAsync(new HttpRequestMessage(HttpMethod.Get, file) { Headers = { Range = new(100, 109) } });
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(Enumerable.Range(100, 10).Select(i => (byte)i), await part.Content.ReadAsByteArrayAsync());
        // An encoded ../ in the file name doesn't reach the manifest next to the files: 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/api/updates/terminal/files/..%2Fterminal.json")).StatusCode);
        // With the manifest at 99.0.0, the feed answers 204 instead of offering it.
        File.WriteAllText(Path.Combine(tills, "terminal.json"), """{"version":"99.0.0","file":"Till Setup 0.9.0.exe","signature":"c2ln"}""");
        Assert.Equal(HttpStatusCode.NoContent, (await anonymous.GetAsync("/api/updates/terminal/latest.json")).StatusCode);
    }

    /// <summary>
    /// Health reports the database, backup, licence and printers. The system check counts settled
    /// tickets and finds a hand-unbalanced entry, and the diagnostics zip carries today's log and
    /// is audited.
    /// </summary>
    [Fact]
    public async Task Health_reports_each_part_the_check_finds_an_unbalanced_entry_and_the_diagnostics_zip_carries_the_logs()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, terminal) = await server.Pair(admin, "Bar 1");
        var owner = await server.SignIn(till, "2580");
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        // Sales of 2 and 3 bottles give the two settled tickets the check counts.
        await Sale(admin, owner, terminal, 2);
        await Sale(admin, owner, terminal, 3);

        // Health needs no sign-in, so a fresh client reads it.
        var health = await Server.Json(server.CreateClient().GetAsync("/health"));
        // With no backup taken yet, backup reads none and the licence reads Trial.
        Assert.Equal(("ok", "ok", "none", "Trial"), (health.GetProperty("status").GetString(), health.GetProperty("database").GetString(),
            health.GetProperty("backup").GetString(), health.GetProperty("licence").GetString()));
        Assert.Equal("Bar printer", health.GetProperty("printers")[0].GetProperty("name").GetString());
        // A backup whose copy can't be made (the copy folder would sit under a file) turns the light amber.
        File.WriteAllText(Path.Combine(server.Folder, "blocker"), "");
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/backups/settings", new { time = "05:00", copyFolder = Path.Combine(server.Folder, "blocker", "copies"), encrypt = false, password = "" }));
        // The backup itself succeeds; only its copy fails.
        await Server.Ok(admin.PostAsync("/api/admin/backups", null));
        // /api/health answers the same report.
        health = await Server.Json(server.CreateClient().GetAsync("/api/health"));
        Assert.Equal(("degraded", "copyFailed"), (health.GetProperty("status").GetString(), health.GetProperty("backup").GetString()));

        var check = await Server.Json(admin.GetAsync("/api/admin/system/check"));
        Assert.Equal((2, true), (check.GetProperty("settledTickets").GetInt32(), check.GetProperty("ok").GetBoolean()));
        // Edits the database directly, outside the API, to unbalance one entry.
        await using (var scope = server.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
            // Raising the smallest credit line by 5 makes its entry's credits exceed its debits by
            // 5.
            var line = await db.JournalLines.Where(l => l.Credit > 0).OrderBy(l => l.Credit).FirstAsync();
            await db.JournalLines.Where(l => l.Id == line.Id).ExecuteUpdateAsync(u => u.SetProperty(l => l.Credit, line.Credit + 5));
        }
        check = await Server.Json(admin.GetAsync("/api/admin/system/check"));
        var problems = check.GetProperty("problems").EnumerateArray().Select(p => p.GetProperty("detail").GetString()!).ToList();
        // Two problems are reported: the entry that doesn't balance, and the trial balance off by
        // -5.00.
        Assert.Equal(2, problems.Count);
        Assert.Contains("doesn't balance", problems[0]);
        Assert.StartsWith("The trial balance is off by -5.00", problems[1]);

        // The diagnostics download is read as a zip straight from the response stream.
        var zip = new ZipArchive(await (await Server.Ok(admin.GetAsync("/api/admin/system/diagnostics"))).Content.ReadAsStreamAsync());
        // Sorted entry names, including the log file named by today's local date.
        Assert.Equal(["health.json", $"logs/jalnovo-{DateTime.Now:yyyyMMdd}.log", "summary.json", "system.json"], zip.Entries.Select(e => e.FullName).Order());
        using var summary = JsonDocument.Parse(zip.GetEntry("summary.json")!.Open());
        Assert.Equal("Bar 1", summary.RootElement.GetProperty("terminals")[0].GetProperty("name").GetString());
        await using var audit = server.Services.CreateAsyncScope();
        // The download leaves an audit entry.
        Assert.True(await audit.ServiceProvider.GetRequiredService<JalnovoDbContext>().AuditEntries.AnyAsync(a => a.Action == "diagnostics.downloaded"));
        // Without sign-in, the diagnostics route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/admin/system/diagnostics")).StatusCode);
    }

    /// <summary>
    /// Background jobs run on the server's TimeProvider, so advancing a fake clock ends a closed
    /// day's session, runs a scheduled backup, expires approvals and ticket locks, and later purges
    /// replay records and slip text.
    /// </summary>
    [Fact]
    public async Task Background_work_follows_the_servers_clock()
    {
        // The fake clock starts at the real current time and replaces the server's TimeProvider,
        // so jobs move only when the test advances it.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var server = new Server();
        var host = server.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<TimeProvider>(clock)));
        var admin = await server.SetUp(host: host);
        var (till, terminal) = await server.Pair(admin, "Bar 1", host);
        await Server.Staff(admin, "Atieno", "cashier", "4455");
        // A long-lived scope reads the database directly; the AsNoTracking reads below keep
        // tracked copies from masking newer rows.
        await using var scope = host.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();

        // A day closed while the owner is signed in ends that sitting once the warning has run out.
        var owner = await server.SignIn(till, "2580", host);
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        // The day is closed from the till while the owner's session is still live.
        await Server.Ok(owner.PostAsync("/api/pos/day/close", null));
        // Right after the close, the session still answers.
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/api/auth/session")).StatusCode);
        // Advancing 61 seconds, plus the steps Until adds, lets the job end the session.
        clock.Advance(TimeSpan.FromSeconds(61));
        await Until(async () => (await owner.GetAsync("/api/auth/session")).StatusCode == HttpStatusCode.Unauthorized, clock);
        // The ended session reports day_closed.
        Assert.Equal("day_closed", await Code(owner.GetAsync("/api/auth/session")));

        // A cashier's locked bill with a discount waiting for a supervisor; a backup due within three minutes; a replayable write.
        owner = await server.SignIn(till, "2580", host);
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        var copy = Path.Combine(server.Folder, "copy");
        // The backup is due three minutes ahead on the fake clock's local time, written as HH:mm.
        await Server.Ok(admin.PutAsJsonAsync("/api/admin/backups/settings", new { time = $"{clock.GetLocalNow().AddMinutes(3):HH:mm}", copyFolder = copy, encrypt = false, password = "" }));
        var cashier = await server.SignIn(till, "4455", host);
        // An unsettled sale is locked and given a pending 10 percent discount approval.
        var ticket = await Sale(admin, cashier, terminal, 1, settle: false);
        await Server.Ok(cashier.PostAsync($"/api/pos/tickets/{ticket}/lock", null));
        await Server.Ok(cashier.PostAsJsonAsync("/api/pos/approvals", new { kind = "Discount", ticketId = ticket, payload = new { kind = "Percent", value = 10, reason = "Regular customer" } }));
        // A keyed admin write leaves an idempotency record that is purged later.
        var keyed = new HttpRequestMessage(HttpMethod.Post, "/api/admin/menu/categories") { Content = JsonContent.Create(new { name = "Soda" }), Headers = { { "Idempotency-Key", "k1" } } };
        await Server.Ok(admin.SendAsync(keyed));
        // The ticket lock is held at this point.
        Assert.NotNull((await db.Tickets.AsNoTracking().SingleAsync(t => t.Id == ticket)).LockSessionId);

        // Until advances the clock 10 seconds per try, so the three minutes pass within 18 tries
        // and the scheduled backup gets copied.
        await Until(() => Task.FromResult(Directory.Exists(copy)), clock);
        var backup = (await Server.Json(admin.GetAsync("/api/admin/backups")))[0];
        // The newest backup is the scheduled one, copied into the copy folder.
        Assert.Equal(("Scheduled", Path.Combine(copy, backup.GetProperty("name").GetString()!)), (backup.GetProperty("reason").GetString(), backup.GetProperty("copiedTo").GetString()));
        // After 31 minutes the approval must have expired and the ticket lock been released.
        clock.Advance(TimeSpan.FromMinutes(31));
        await Until(async () => !await db.ApprovalRequests.AsNoTracking().AnyAsync(a => a.Status != Jalnovo.Domain.Service.ApprovalStatus.Expired)
            && (await db.Tickets.AsNoTracking().SingleAsync(t => t.Id == ticket)).LockSessionId is null, clock);
        // At this point the replay records and the slip previews still remain.
        Assert.NotEmpty(await db.IdempotencyRecords.AsNoTracking().ToListAsync());
        Assert.DoesNotContain(await db.PrintJobs.AsNoTracking().Select(j => j.TextPreview).ToListAsync(), string.IsNullOrEmpty);

        // A year on, slip text past print.keepSlipTextDays is cleared and the replay records are gone.
        clock.Advance(TimeSpan.FromDays(366));
        // Both purges must have run: no idempotency records are left, and every slip is cleared
        // with its clearing time set.
        await Until(async () => !await db.IdempotencyRecords.AnyAsync() && await db.PrintJobs.AllAsync(j => j.TextPreview == "" && j.SlipClearedAt != null), clock);
    }

    /// <summary>
    /// A keyed write replays its first reply with the temporary PIN blanked and runs only once; a
    /// refused write stores nothing, and reusing a key with another body is refused.
    /// </summary>
    [Fact]
    public async Task A_write_repeated_with_its_idempotency_key_replays_the_first_reply_without_the_secret_and_runs_once()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var waiter = await Server.Staff(admin, "Otieno", "waiter", "4455");
        // Builds a POST that carries the Idempotency-Key header.
        HttpRequestMessage Keyed(string key, string url, object body) =>
            new(HttpMethod.Post, url) { Content = JsonContent.Create(body), Headers = { { "Idempotency-Key", key } } };

        var first = await Server.Json(admin.SendAsync(Keyed("reset-1", $"/api/admin/staff/{waiter}/reset-pin", new { generate = true, rowVersion = 0 })));
        // Same key and same body: the reply is replayed with temporaryPin null and the member
        // unchanged.
        var again = await Server.Json(admin.SendAsync(Keyed("reset-1", $"/api/admin/staff/{waiter}/reset-pin", new { generate = true, rowVersion = 0 })));
        Assert.Matches("^[0-9]{4,6}$", first.GetProperty("temporaryPin").GetString());
        Assert.Equal(JsonValueKind.Null, again.GetProperty("temporaryPin").ValueKind);
        Assert.Equal(first.GetProperty("member").ToString(), again.GetProperty("member").ToString());
        // The same key with a different body is refused with idempotency_key_reused.
        Assert.Equal("idempotency_key_reused", await Code(admin.SendAsync(Keyed("reset-1", $"/api/admin/staff/{waiter}/reset-pin", new { generate = true, rowVersion = 1 }))));
        // A refused write leaves nothing to replay: the same key runs again once it is put right.
        Assert.Equal("pin_invalid", await Code(admin.SendAsync(Keyed("new-1", "/api/admin/staff", new { name = "Wanjiru", roleId = first.GetProperty("member").GetProperty("roleId"), startingPin = "12", adminPassword = "" }))));
        // The repeat runs again and fails the same way rather than replaying anything.
        Assert.Equal("pin_invalid", await Code(admin.SendAsync(Keyed("new-1", "/api/admin/staff", new { name = "Wanjiru", roleId = first.GetProperty("member").GetProperty("roleId"), startingPin = "12", adminPassword = "" }))));
        // Inspecting an unencrypted backup with an empty password succeeds under its key.
        var name = (await Server.Json(admin.PostAsync("/api/admin/backups", null))).GetProperty("name").GetString();
        await Server.Ok(admin.SendAsync(Keyed("inspect-1", $"/api/admin/backups/{name}/inspect", new { password = "" })));

        await using var scope = server.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
        // Only the reset-PIN key was stored; neither the refused writes nor the inspect call left
        // a record.
        Assert.Equal(["reset-1"], await db.IdempotencyRecords.Select(r => r.Key).ToListAsync());
        // One audit entry shows the PIN reset ran only once.
        Assert.Single(await db.AuditEntries.Where(a => a.Action == "staff.pin_reset").ToListAsync());
    }

    /// <summary>
    /// Each row gives the daily time, an optional second time, now, and the expected next due time.
    /// At exactly 05:00 that time is passed over, giving 18:30; after the day's last time it rolls
    /// over to the first time tomorrow; an unreadable time with no second time gives one day after
    /// now.
    /// </summary>
    [Theory]
    [InlineData("05:00", null, "2026-03-02T04:00:00+03:00", "2026-03-02T05:00:00+03:00")]
    [InlineData("05:00", "18:30", "2026-03-02T05:00:00+03:00", "2026-03-02T18:30:00+03:00")]
    [InlineData("05:00", "18:30", "2026-03-02T19:00:00+03:00", "2026-03-03T05:00:00+03:00")]
    [InlineData("5am", null, "2026-03-02T19:00:00+03:00", "2026-03-03T19:00:00+03:00")]
    public void The_scheduler_takes_the_next_backup_time_after_now(string time, string? second, string now, string due) =>
        Assert.Equal(DateTimeOffset.Parse(due), Jalnovo.Infrastructure.Backups.BackupScheduler.Next(new BackupSettingsDto(time, null, false, false, second), DateTimeOffset.Parse(now)));

    /// <summary>A Windows server's installer hand-off, so the checks before a launch are reached on this machine;
    /// nothing that fails them may be launched.</summary>
    private sealed class Windows(string folder) : IUpdateInstaller
    {
        public const string Name = "windows-x86_64";
        /// <summary>
        /// Matches the platform key used in the feed and the package manifest.
        /// </summary>
        public string Platform => Name;
        /// <summary>
        /// Reports no reason to refuse, so an install proceeds as far as verification.
        /// </summary>
        public string? CantInstall() => null;
        /// <summary>
        /// Downloads land in the folder given at construction, which the test checks stays empty.
        /// </summary>
        public string DownloadFolder => folder;
        /// <summary>
        /// Any launch fails the test at once, because every installer offered here fails
        /// verification.
        /// </summary>
        public void Launch(string installer, string version, string sha256, string signature) => Assert.Fail("An unverified installer was launched.");
    }

    /// <summary>
    /// Binds port 0 so the system picks a free loopback port, then releases it for the feed to use.
    /// </summary>
    private static string FreeUrl()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>An update feed on a loopback port, serving each path's JSON or bytes.</summary>
    private static HttpListener Feed(string url, Dictionary<string, object> files)
    {
        // HttpListener prefixes must end with a slash, which the URL from FreeUrl does.
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        // Serves requests in a background loop while the listener is listening; the task is never
        // awaited.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening && await listener.GetContextAsync() is { } context)
            {
                // byte[] values are sent raw and anything else is serialized as JSON; unknown
                // paths get 404 with no body.
                var body = files.GetValueOrDefault(context.Request.Url!.AbsolutePath) is { } found
                    ? found as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(found) : null;
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>
    /// Builds an update package zip in memory: update.json naming setup.exe with the given hash and
    /// signature, plus setup.exe holding the same three bytes as the feed's installer.
    /// </summary>
    private static Task<HttpResponseMessage> Upload(HttpClient admin, string sha, string signature, string query = "")
    {
        var package = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive writes it out before ToArray reads it.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("update.json").Open()))
                w.Write(JsonSerializer.Serialize(new { version = "9.1.0", platform = Windows.Name, file = "setup.exe", sha256 = sha, signature }));
            using var s = zip.CreateEntry("setup.exe").Open();
            s.Write("abc"u8);
        }
        // The optional query carries force and confirm.
        return admin.PostAsync("/api/admin/system/updates/upload" + query,
            new MultipartFormDataContent { { new ByteArrayContent(package.ToArray()), "file", "update.zip" } });
    }

    /// <summary>A bill rung up on the till for bottles of beer at 250, sent to the bar printer and, unless told
    /// otherwise, paid in cash and settled; answers its id. Sets up the menu, printer and a shift the first time.</summary>
    private static async Task<Guid> Sale(HttpClient admin, HttpClient till, Guid terminal, int bottles, bool settle = true)
    {
        // Looks the item up by name to tell whether this is the first sale on this server.
        var menu = await Server.Json(admin.GetAsync("/api/admin/menu/"));
        var item = menu.GetProperty("items").EnumerateArray().FirstOrDefault(i => i.GetProperty("name").GetString() == "Tusker");
        // A missing item means the first call: it creates the category, the item at 250 on the
        // first price list, a printer, the terminal wiring and a 1,000 float shift.
        if (item.ValueKind == JsonValueKind.Undefined)
        {
            var category = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/categories", new { name = "Beer" }));
            item = await Server.Json(admin.PostAsJsonAsync("/api/admin/menu/items", new
            {
                name = "Tusker", shortName = "Tusker", categoryId = category.GetProperty("id"), active = true, erpItemCode = "", groupIds = Array.Empty<Guid>(),
            }));
            var prices = new Dictionary<string, decimal> { [menu.GetProperty("priceLists")[0].GetProperty("id").GetString()!] = 250 };
            await Server.Ok(admin.PutAsJsonAsync($"/api/admin/menu/items/{item.GetProperty("id")}/prices", new { prices, allowZero = false, rowVersion = 0 }));
            var printer = await Server.Json(admin.PostAsJsonAsync("/api/admin/printers", new
            {
                name = "Bar printer", connectionMode = "Network9100", address = "127.0.0.1:9100", paperWidthMm = 80, cutAfterSlip = true, active = true,
            }));
            // Reads the terminal's current rowVersion so that the update is sent with it.
            var row = (await Server.Json(admin.GetAsync("/api/admin/terminals/"))).EnumerateArray().Single(t => t.GetProperty("id").GetGuid() == terminal);
            await Server.Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{terminal}", new
            {
                name = "Bar 1", dispensePrinterId = printer.GetProperty("id"), receiptPrinterId = printer.GetProperty("id"), active = true,
                rowVersion = row.GetProperty("rowVersion").GetInt64(),
            }));
            await Server.Ok(till.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 1000 } }));
        }
        var ticket = await Server.Json(till.PostAsJsonAsync("/api/pos/tickets", new { customerName = "Walk-in", lines = new[] { new { menuItemId = item.GetProperty("id"), quantity = bottles } } }));
        var id = ticket.GetProperty("id").GetGuid();
        await Server.Ok(till.PostAsync($"/api/pos/tickets/{id}/send", null));
        // An unsettled bill returns right after sending and stays open.
        if (!settle) return id;
        // Cash pays bottles × 250 (3 bottles = 750) with 1,000 tendered.
        await Server.Ok(till.PostAsJsonAsync($"/api/pos/tickets/{id}/payments", new { type = "Cash", amount = bottles * 250, tendered = 1000 }));
        await Server.Ok(till.PostAsync($"/api/pos/tickets/{id}/settle", null));
        return id;
    }

    /// <summary>
    /// Fails if the call succeeded, showing the body, and otherwise returns the problem code.
    /// </summary>
    private static async Task<string?> Code(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.False(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();
    }

    /// <summary>Waits for the server's background work, moving its clock on a little each time when it has one.</summary>
    private static async Task Until(Func<Task<bool>> done, FakeTimeProvider? clock = null)
    {
        // Up to 100 tries, 100 ms apart; each miss moves a fake clock on 10 seconds, so at most
        // about 1,000 fake seconds pass.
        for (var i = 0; i < 100 && !await done(); i++)
        {
            clock?.Advance(TimeSpan.FromSeconds(10));
            await Task.Delay(100);
        }
        // A final check, so a timeout fails the test rather than passing silently.
        Assert.True(await done());
    }
}
