/*
 * Drives the Jalnovo API end to end through the in-memory test host, following the jobs that
 * owners, admins, tills and staff do: the setup wizard, admin recovery, the licence, admin and PIN
 * sign-in, terminal pairing, staff, roles and permissions, and live hub events. Each test builds
 * its own Server, usually signs in through server.SetUp, pairs tills with server.Pair and adds
 * people with Staff, then checks status codes and error codes through Fails. Tests that need time
 * to pass use At to swap in a movable Clock as the app's TimeProvider. Some tests also resolve
 * services such as LicenceService, PinRules or AdminRecovery from a fresh DI scope to call them
 * directly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Setup;
using static Jalnovo.Tests.Api.Server;

namespace Jalnovo.Tests.Api;

/// <summary>Setup, recovery, licence, sign-in, terminals, staff, roles and live events, as their users run them.</summary>
public sealed class AccessJobTests
{
    /// <summary>
    /// Admin password shared by the wizard test and the tests that sign in after server.SetUp, so
    /// it must match the one that helper sets. Its length passes the rule that refuses "short".
    /// </summary>
    private const string Password = "tusker-baridi-2026";
    /// <summary>
    /// Base64 image bytes uploaded as an image/png logo. The wizard test expects them to be
    /// accepted, while plain text is refused with logo_type.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>A clock the test moves; the server reads time only through TimeProvider.</summary>
    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// Public and mutable so a test can assign it or add to it. It starts at the real UTC time
        /// when the Clock is built.
        /// </summary>
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        /// <summary>
        /// Returns the field as it stands, so every time read through this provider sees the test's
        /// current value.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Builds a derived factory whose services get this clock as the TimeProvider singleton.
    /// Because it is added after the app's own registrations, single-service resolution picks it.
    /// The client must come from this factory, not from server, for the clock to apply.
    /// </summary>
    private static WebApplicationFactory<Jalnovo.Api.Program> At(Server server, Clock clock) =>
        server.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<TimeProvider>(clock)));

    /// <summary>A refused call's status and error code.</summary>
    private static async Task<(HttpStatusCode, string?)> Fails(Task<HttpResponseMessage> call)
    {
        // Awaits the call here, so callers pass the request task itself, not its awaited response.
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // An empty body gives a null code, as expected where only a 400 comes back. A non-empty
        // body must be JSON with a "code" property, or parsing throws and the test fails.
        return (response.StatusCode, body.Length == 0 ? null : JsonDocument.Parse(body).RootElement.GetProperty("code").GetString());
    }

    /// <summary>
    /// First throws if no step has the key, so a misspelled key fails the test instead of returning
    /// null.
    /// </summary>
    private static string? Step(JsonElement status, string key) =>
        status.GetProperty("steps").EnumerateArray().First(s => s.GetProperty("key").GetString() == key).GetProperty("status").GetString();

    /// <summary>
    /// Built-in roles are keyed by systemKey (e.g. "supervisor", "waiter"); roles with a null
    /// systemKey, i.e. ones the admin added, are keyed by name, e.g. "Head Cashier". ToDictionary
    /// throws if two roles map to the same key.
    /// </summary>
    private static async Task<Dictionary<string, Guid>> Roles(HttpClient admin) =>
        (await Json(admin.GetAsync("/api/admin/permissions"))).GetProperty("roles").EnumerateArray()
            .ToDictionary(r => r.GetProperty("systemKey").GetString() ?? r.GetProperty("name").GetString()!, r => r.GetProperty("id").GetGuid());

    /// <summary>Server.Staff leaves the admin-site password empty, which a supervisor's role (on the admin site) refuses.</summary>
    private static async Task Supervisor(HttpClient admin, string name, string pin) =>
        await Ok(admin.PostAsJsonAsync("/api/admin/staff", new { name, roleId = (await Roles(admin))["supervisor"], startingPin = pin, adminPassword = "supervisor-2026" }));

    /// <summary>
    /// Accepts either a bare array, as the staff and terminal lists return, or an object holding
    /// the array under list ("members" by default, or "roles").
    /// </summary>
    private static IEnumerable<string?> Names(JsonElement rows, string list = "members") =>
        (rows.ValueKind == JsonValueKind.Array ? rows : rows.GetProperty(list)).EnumerateArray().Select(r => r.GetProperty("name").GetString());

    [Fact]
    public async Task The_setup_wizard_locks_after_five_wrong_tokens_then_goes_from_business_to_finish()
    {
        // await using disposes the host at the end of the test, so no database or token file state
        // carries into another test.
        await using var server = new Server();
        var clock = new Clock();
        // The factory's client keeps cookies by default, so once the admin step signs in, later
        // calls on this client stay on the admin site.
        var wizard = At(server, clock).CreateClient();
        Assert.Equal("business", (await Json(wizard.GetAsync("/api/setup/status"))).GetProperty("nextStep").GetString());
        var token = File.ReadAllText(server.TokenFile).Trim();
        // Four wrong tokens are sent without checking the answers. The fifth wrong try, just
        // below, is the one expected to lock.
        for (var i = 0; i < 4; i++) await wizard.PostAsJsonAsync("/api/setup/unlock", new { token = "ABCD-2345" });
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(wizard.PostAsJsonAsync("/api/setup/unlock", new { token = "ABCD-2345" })));
        // While locked even the correct token is refused, so the lock is not just a count of wrong
        // answers.
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(wizard.PostAsJsonAsync("/api/setup/unlock", new { token })));
        // Moving the clock forward by exactly LockTime is expected to end the lock.
        clock.Now += SetupState.LockTime;
        // The token is sent without dashes and in lower case and still unlocks, so the server is
        // expected to normalise the format before comparing.
        Assert.True((await Json(wizard.PostAsJsonAsync("/api/setup/unlock", new { token = token.Replace("-", "").ToLowerInvariant() }))).GetProperty("unlocked").GetBoolean());

        // Only the business type varies between the refused and accepted calls, so the 400 can be
        // traced to "Pub" alone.
        object Business(string type) => new { name = "Mama Oliech", type, address = "Kisumu", phone = "0700 000000", vatRate = 16, currency = "KES", timeZone = "Africa/Nairobi" };
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_fields"), await Fails(wizard.PutAsJsonAsync("/api/setup/business", Business("Pub"))));
        var status = await Json(wizard.PutAsJsonAsync("/api/setup/business", Business("BarAndRestaurant")));
        // Saving the business leaves the step InProgress. It becomes Done only when marked done
        // with a summary further down.
        Assert.Equal(("InProgress", "Mama Oliech"), (Step(status, "business"), status.GetProperty("businessName").GetString()));
        // One multipart part named "file" with file name "logo", carrying the bytes with the given
        // content type.
        MultipartFormDataContent Upload(byte[] bytes, string type) => new() { { new ByteArrayContent(bytes) { Headers = { ContentType = new(type) } }, "file", "logo" } };
        await Ok(wizard.PostAsync("/api/setup/logo", Upload(Convert.FromBase64String(Png), "image/png")));
        Assert.Equal((HttpStatusCode.BadRequest, "logo_type"), await Fails(wizard.PostAsync("/api/setup/logo", Upload("hi"u8.ToArray(), "text/plain"))));

        var refused = await (await wizard.PostAsJsonAsync("/api/setup/admin", new { fullName = "Akinyi", userName = "ak", password = "short", pin = "1111", pinAgain = "1111" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // The error keys are sorted before comparing, so the order the server lists them in does
        // not matter. The full name passes; user name, password and PIN each fail.
        Assert.Equal(["password", "pin", "userName"], refused.GetProperty("errors").EnumerateObject().Select(e => e.Name).Order());
        // The admin's PIN here is 2580, the PIN the PIN-rule test later expects to be taken after
        // server.SetUp.
        status = await Json(wizard.PostAsJsonAsync("/api/setup/admin", new { fullName = "Akinyi Odhiambo", userName = "Akinyi", password = Password, pin = "2580", pinAgain = "2580" }));
        Assert.Equal("Done", Step(status, "admin"));
        Assert.Equal(["Akinyi Odhiambo"], Names(await Json(wizard.GetAsync("/api/admin/staff"))));   // signed into the admin site

        Assert.Equal((HttpStatusCode.BadRequest, "invalid_fields"), await Fails(wizard.PostAsJsonAsync("/api/setup/staff", new { people = new[] { new { name = "Otieno", role = "boss" } } })));
        // Role names match regardless of case ("waiter", "Cashier"), while the unknown "boss"
        // above is refused.
        var staff = await Json(wizard.PostAsJsonAsync("/api/setup/staff", new { people = new[] { new { name = "Otieno", role = "waiter" }, new { name = "Wanjiru", role = "Cashier" } } }));
        var pins = staff.GetProperty("people").EnumerateArray().Select(p => p.GetProperty("pin").GetString()!).ToList();
        // Each generated PIN is exactly four digits.
        Assert.All(pins, p => Assert.Matches("^[0-9]{4}$", p));
        // The expected page text has no spaces between name, role label, "PIN" and the PIN, which
        // is how the extracted text is expected to come out.
        using (var sheet = UglyToad.PdfPig.PdfDocument.Open(Convert.FromBase64String(staff.GetProperty("pinSheetPdf").GetString()!)))
            Assert.Contains($"WanjiruCashierPIN{pins[1]}", sheet.GetPage(1).Text);

        // The licence step cannot be skipped, but the devices step can, and it then reports
        // Skipped.
        Assert.Equal((HttpStatusCode.BadRequest, "setup_not_skippable"), await Fails(wizard.PostAsync("/api/setup/steps/licence/skip", null)));
        Assert.Equal("Skipped", Step(await Json(wizard.PostAsync("/api/setup/steps/devices/skip", null)), "devices"));
        Assert.Equal("Done", Step(await Json(wizard.PostAsJsonAsync("/api/setup/steps/business/done", new { summary = "Mama Oliech" })), "business"));
        Assert.NotEmpty((await Json(wizard.GetAsync("/api/setup/addresses"))).EnumerateArray());
        // Finish is refused here because the licence step is still open. It succeeds only after
        // the trial starts below.
        Assert.Equal((HttpStatusCode.BadRequest, "setup_steps_missing"), await Fails(wizard.PostAsync("/api/setup/finish", null)));
        Assert.Equal((HttpStatusCode.BadRequest, "licence_invalid"), await Fails(wizard.PostAsJsonAsync("/api/setup/licence", new { key = "JALNOVO-AAAAA-BBBBB-CCCCC" })));
        Assert.Equal("Trial", (await Json(wizard.PostAsync("/api/setup/licence/trial", null))).GetProperty("status").GetString());
        var summary = (await Json(wizard.GetAsync("/api/setup/summary"))).GetProperty("lines").EnumerateArray().ToDictionary(
            l => l.GetProperty("step").GetString()!, l => (l.GetProperty("text").GetString(), l.GetProperty("skipped").GetBoolean()));
        // Counts the admin plus the two people added above, with neither skipped.
        Assert.Equal(("1 admin and 2 other people", false), summary["admin"]);
        // The trial allows two terminals, the limit the pairing test later runs into with a third
        // till.
        Assert.Equal(("30-day trial: 30 days left, 2 terminals", false), summary["licence"]);
        Assert.True(summary["devices"].Item2);

        // Finishing is expected to delete the setup token file, mark setup complete and keep the
        // admin's cookie session working.
        await Ok(wizard.PostAsync("/api/setup/finish", null));
        Assert.False(File.Exists(server.TokenFile));
        Assert.True((await Json(wizard.GetAsync("/api/setup/status"))).GetProperty("isComplete").GetBoolean());
        await Ok(wizard.GetAsync("/api/admin/staff"));
    }

    [Fact]
    public async Task Reset_admin_gives_a_code_that_resets_an_admins_password_once()
    {
        await using var server = new Server();
        // Each call resolves AdminRecovery from a fresh scope and passes a default cancellation
        // token.
        async Task<string> ResetAdmin()
        {
            await using var scope = server.Services.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<AdminRecovery>().Issue(default);
        }
        // Before setup there is no admin to recover, so Issue is expected to throw
        // ConflictException with setup_required.
        Assert.Equal("setup_required", (await Assert.ThrowsAsync<ConflictException>(ResetAdmin)).Code);
        await server.SetUp();
        var code = await ResetAdmin();
        // The recovery code is written to the same token file the setup wizard reads.
        Assert.Equal(code, File.ReadAllText(server.TokenFile).Trim());
        var site = server.CreateClient();
        Task<HttpResponseMessage> Recover(string token, string userName, string password) =>
            site.PostAsJsonAsync("/api/setup/recover", new { token, userName, password });

        // The first wrong code leaves four tries, matching the five-failure lock seen in the
        // wizard.
        var wrong = await (await Recover("ABCD-2345", "akinyi", "new-password-27")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("4 tries left", wrong.GetProperty("error").GetString());
        // A right code with a too-short password is refused with invalid_fields and does not use
        // up the code.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_fields"), await Fails(Recover(code, "akinyi", "short")));
        // A user name that is not an admin here is refused with recovery_user, and the code stays
        // usable.
        Assert.Equal((HttpStatusCode.BadRequest, "recovery_user"), await Fails(Recover(code, "otieno", "new-password-27")));
        // A lower-case code with an empty user name is accepted, and the response names the admin
        // whose password was reset.
        Assert.Equal("akinyi", (await Json(Recover(code.ToLowerInvariant(), "", "new-password-27"))).GetProperty("admin").GetString());
        // The code works once: a second use gives recovery_none and the token file is gone.
        Assert.Equal((HttpStatusCode.BadRequest, "recovery_none"), await Fails(Recover(code, "akinyi", "other-password-27")));
        Assert.False(File.Exists(server.TokenFile));
        // After recovery the old password is refused and only the new one signs in.
        Assert.Equal((HttpStatusCode.Unauthorized, "login_rejected"), await Fails(site.PostAsJsonAsync("/api/admin/login", new { userName = "akinyi", password = Password })));
        await Ok(site.PostAsJsonAsync("/api/admin/login", new { userName = "akinyi", password = "new-password-27" }));
    }

    [Fact]
    public async Task The_licence_shows_the_trial_to_signed_in_users_and_refuses_bad_keys_and_a_second_trial()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Bar Till");
        await Staff(admin, "Otieno", "waiter", "4826");
        var waiter = await server.SignIn(till, "4826");

        var licence = await Json(waiter.GetAsync("/api/licence"));
        // SetUp has already started the trial, and one terminal is paired, so terminalsUsed is 1.
        Assert.Equal(("Trial", 1, "Trial: 30 days left · Enter licence key"),
            (licence.GetProperty("status").GetString(), licence.GetProperty("terminalsUsed").GetInt32(), licence.GetProperty("banner").GetString()));
        // A client with no session or device token gets 401 for the licence.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/licence")).StatusCode);
        foreach (var key in new[] { "", "JALNOVO-AAAAA-AAAAA-AAAAA-AAAAA", "JALNOVO-ABCD1-EFGH8" })
            Assert.Equal((HttpStatusCode.BadRequest, "licence_invalid"), await Fails(admin.PostAsJsonAsync("/api/admin/licence", new { key })));
        // The waiter is refused for lack of permission before the key is validated, so a malformed
        // key still gives 403.
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Fails(waiter.PostAsJsonAsync("/api/admin/licence", new { key = "JALNOVO-AAAAA" })));
        // The trial was used at setup, so a second one is refused.
        Assert.Equal((HttpStatusCode.BadRequest, "licence_trial_used"), await Fails(admin.PostAsync("/api/admin/licence/trial", null)));
        // Every licence-gated request records the clock it saw: requests at the same moment must not clash over it.
        var gated = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => admin.GetAsync("/api/admin/settings")));
        Assert.All(gated, r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));
    }

    [Fact]
    public async Task Licence_policy_gates_nothing_without_a_licence_allows_one_trial_and_refuses_features_only_once_expired()
    {
        await using var server = new Server();
        var clock = new Clock();
        var app = At(server, clock);
        // Runs act and then reads Status in the same scope, so the returned status reflects what
        // act just did.
        async Task<LicenceStatusDto> Licences(Func<LicenceService, Task> act)
        {
            await using var scope = app.Services.CreateAsyncScope();
            var licences = scope.ServiceProvider.GetRequiredService<LicenceService>();
            await act(licences);
            return await licences.Status(default);
        }
        // With no licence at all, Require does not throw, and the status is None with no banner.
        var none = await Licences(l => l.Require(LicensedFeature.Pairing, default));
        Assert.Equal(("None", (string?)null), (none.Status, none.Banner));
        var start = clock.Now;
        await Licences(l => l.StartTrial(true, default));
        // A second StartTrial is refused as a DomainException with licence_trial_used.
        Assert.Equal("licence_trial_used", (await Assert.ThrowsAsync<DomainException>(() => Licences(l => l.StartTrial(true, default)))).Code);

        // Trace: trial day 29.5 leaves half a day, shown as "1 days left". Day 31 falls in grace
        // with 13 days to go, so grace ends at day 44. At day 44 the licence reads Expired.
        foreach (var (days, status, banner) in new[]
        {
            (29.5, "Trial", "Trial: 1 days left"),
            (31, "Grace", "Your licence has ended. In 13 days"),
            (44, "Expired", "Your licence has ended. Enter a new key"),
        })
        {
            clock.Now = start.AddDays(days);
            // A no-op act only reads the status at the clock's current time.
            var read = await Licences(_ => Task.CompletedTask);
            Assert.Equal(status, read.Status);
            Assert.StartsWith(banner, read.Banner);
            // Record.ExceptionAsync returns null when Require succeeds, so refused is null in
            // Trial and Grace.
            var refused = await Record.ExceptionAsync(() => Licences(l => l.Require(LicensedFeature.Menu, default)));
            // Features are refused only once Expired, and then with ForbiddenException code
            // licence_expired; Grace still allows them.
            Assert.Equal(status == "Expired", refused is ForbiddenException { Code: "licence_expired" });
        }
        clock.Now = start;   // turning the clock back buys nothing
        // Setting the clock back to the trial start still reads Expired, so the server keeps the
        // latest time it has seen.
        Assert.Equal("Expired", (await Licences(_ => Task.CompletedTask)).Status);
    }

    [Fact]
    public async Task The_admin_site_signs_in_and_out_with_a_cookie_and_throttles_wrong_passwords()
    {
        await using var server = new Server();
        await server.SetUp();
        var site = server.CreateClient();
        // The user name is padded with spaces and differs in case from the one set up, and sign-in
        // still works.
        Task<HttpResponseMessage> Login(string password) => site.PostAsJsonAsync("/api/admin/login", new { userName = " Akinyi ", password });

        Assert.Equal(HttpStatusCode.Unauthorized, (await site.GetAsync("/api/admin/staff")).StatusCode);
        Assert.Equal("Admin", (await Json(Login(Password))).GetProperty("role").GetString());
        await Ok(site.GetAsync("/api/admin/staff"));
        // Logging out drops the cookie session, so the next admin call is 401 again.
        await Ok(site.PostAsync("/api/admin/logout", null));
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.GetAsync("/api/admin/staff")).StatusCode);
        // Sends MaxFailures − 1 wrong passwords, each answered 401 login_rejected; the next
        // failure is answered 423 instead.
        for (var i = 1; i < LoginThrottle.MaxFailures; i++)
            Assert.Equal((HttpStatusCode.Unauthorized, "login_rejected"), await Fails(Login("wrong-password")));
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(Login("wrong-password")));
        // While locked, the correct password is refused too.
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(Login(Password)));
    }

    [Fact]
    public async Task Terminals_pair_once_within_the_trial_limit_and_are_edited_moved_priced_and_revoked()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var device = server.CreateClient();
        // The device starts pairing without any token and gets back an id, a secret and a
        // six-digit code.
        var started = await Json(device.PostAsync("/api/terminals/pairing", null));
        var claim = new { pairingId = started.GetProperty("pairingId").GetGuid(), secret = started.GetProperty("secret").GetString() };
        var code = started.GetProperty("code").GetString()!;
        // Claiming before an admin has entered the code returns "waiting" rather than failing.
        Assert.Equal("waiting", (await Json(device.PostAsJsonAsync("/api/terminals/pairing/claim", claim))).GetProperty("status").GetString());
        Assert.Equal((HttpStatusCode.BadRequest, "pairing_code"), await Fails(admin.PostAsJsonAsync("/api/admin/terminals/pair",
            new { code = ((int.Parse(code) + 1) % 1000000).ToString("D6"), newTerminalName = "Bar Till" })));
        // The code is entered with a space after three digits and still matches.
        await Ok(admin.PostAsJsonAsync("/api/admin/terminals/pair", new { code = code[..3] + " " + code[3..], newTerminalName = "Bar Till" }));
        // The first claim after approval returns the device token. A second claim is then 404, so
        // a pairing can be claimed once only.
        var paired = await Json(device.PostAsJsonAsync("/api/terminals/pairing/claim", claim));
        Assert.Equal((HttpStatusCode.NotFound, "not_found"), await Fails(device.PostAsJsonAsync("/api/terminals/pairing/claim", claim)));
        device.DefaultRequestHeaders.Add("X-Device-Token", paired.GetProperty("deviceToken").GetString());
        var id = paired.GetProperty("terminalId").GetGuid();
        Assert.Equal("Bar Till", (await Json(device.GetAsync("/api/device"))).GetProperty("name").GetString());

        var (_, kitchen) = await server.Pair(admin, "Kitchen Till");
        var third = (await Json(server.CreateClient().PostAsync("/api/terminals/pairing", null))).GetProperty("code").GetString();
        var pairThird = () => admin.PostAsJsonAsync("/api/admin/terminals/pair", new { code = third, newTerminalName = "Third Till" });
        // A third till goes past the trial's two-terminal limit and is refused with licence_limit.
        Assert.Equal((HttpStatusCode.BadRequest, "licence_limit"), await Fails(pairThird()));
        var listed = await Json(admin.GetAsync("/api/admin/terminals"));
        Assert.Equal(["Bar Till", "Kitchen Till"], Names(listed));   // the refused pairing left no terminal behind

        // Row 0 is the till paired first, whose id is id. Its rowVersion is kept to show a second
        // save with it goes stale.
        var version = listed[0].GetProperty("rowVersion").GetInt64();
        var renamed = await Json(admin.PutAsJsonAsync($"/api/admin/terminals/{id}", new { name = "Main Bar", dispenseHeader = "BAR", active = true, rowVersion = version }));
        Assert.Equal(("Main Bar", "BAR"), (renamed.GetProperty("name").GetString(), renamed.GetProperty("effectiveDispenseHeader").GetString()));
        Assert.Equal((HttpStatusCode.Conflict, "stale"), await Fails(admin.PutAsJsonAsync($"/api/admin/terminals/{id}", new { name = "Bar", active = true, rowVersion = version })));
        var location = (await Json(admin.PostAsJsonAsync("/api/admin/stock/locations", new { name = "Kitchen", active = true }))).GetProperty("id").GetGuid();
        // A terminal id given as the location id is refused with 400 and an empty body, hence the
        // null code.
        Assert.Equal((HttpStatusCode.BadRequest, null), await Fails(admin.PostAsJsonAsync("/api/admin/terminals/move", new { terminalIds = new[] { id }, locationId = id })));
        // Both tills move at once, and the response names the location as the affected store.
        Assert.Equal(location, (await Json(admin.PostAsJsonAsync("/api/admin/terminals/move", new { terminalIds = new[] { id, kitchen }, locationId = location })))
            .GetProperty("affectedStoreId").GetGuid());
        // Takes the second price list, so this relies on the menu having at least two.
        var priceList = (await Json(admin.GetAsync("/api/admin/menu/"))).GetProperty("priceLists")[1];
        await Ok(admin.PutAsJsonAsync($"/api/admin/terminals/{kitchen}/price-list", new { priceListId = priceList.GetProperty("id").GetGuid() }));
        // A terminal id given as the price list id is refused with an empty-body 400.
        Assert.Equal((HttpStatusCode.BadRequest, null), await Fails(admin.PutAsJsonAsync($"/api/admin/terminals/{kitchen}/price-list", new { priceListId = kitchen })));
        var rows = (await Json(admin.GetAsync("/api/admin/terminals"))).EnumerateArray().ToList();
        Assert.All(rows, r => Assert.Equal("Kitchen", r.GetProperty("sellsFromLocationName").GetString()));
        Assert.Equal(priceList.GetProperty("name").GetString(), rows.Single(r => r.GetProperty("id").GetGuid() == kitchen).GetProperty("priceListName").GetString());

        // The device can check the admin's credentials, and leave kiosk mode only with the right
        // password.
        await Ok(device.PostAsJsonAsync("/api/terminals/verify-admin", new { userName = "akinyi", password = Password }));
        Assert.Equal((HttpStatusCode.Unauthorized, "login_rejected"), await Fails(device.PostAsJsonAsync("/api/terminals/kiosk-exit", new { userName = "akinyi", password = "wrong" })));
        await Ok(device.PostAsJsonAsync("/api/terminals/kiosk-exit", new { userName = "akinyi", password = Password }));
        await Ok(admin.PostAsync($"/api/admin/terminals/{id}/revoke", null));
        // Revoking makes the device token stop working at once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await device.GetAsync("/api/device")).StatusCode);
        // The same code refused earlier now pairs, since the revoked till no longer counts toward
        // the limit.
        await Ok(pairThird());   // the revoked till's place is free again
    }

    [Fact]
    public async Task Pin_sign_in_counts_down_wrong_pins_locks_the_till_and_opens_a_session_with_the_roles_permissions()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Bar Till");
        await Staff(admin, "Otieno", "waiter", "4826");
        // Max PIN length needs a device token; with four-digit PINs it is 4, and after the
        // five-digit change below it reads 5.
        Assert.Equal(4, await (await Ok(till.GetAsync("/api/auth/pin/max-length"))).Content.ReadFromJsonAsync<int>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/auth/pin/max-length")).StatusCode);
        // Each wrong PIN reports the tries left, counting 4, 3, 2, 1.
        for (var left = 4; left > 0; left--)
            Assert.Equal(left, (await (await till.PostAsJsonAsync("/api/auth/pin", new { pin = "9999" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("attemptsLeft").GetInt32());
        // The fifth wrong PIN locks this till, whatever its length.
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(till.PostAsJsonAsync("/api/auth/pin", new { pin = "99" })));
        // Even the right PIN is refused on the locked till.
        Assert.Equal((HttpStatusCode.Locked, "login_locked"), await Fails(till.PostAsJsonAsync("/api/auth/pin", new { pin = "4826" })));

        var (other, _) = await server.Pair(admin, "Kitchen Till");
        // On another till the same PIN works, so the lock belongs to the till. A starting PIN has
        // to be changed, so mustChangePin is true.
        Assert.True((await Json(other.PostAsJsonAsync("/api/auth/pin", new { pin = "4826" }))).GetProperty("mustChangePin").GetBoolean());
        var waiter = await server.SignIn(other, "4826");
        var permissions = (await Json(waiter.GetAsync("/api/auth/me"))).GetProperty("permissions");
        // The built-in waiter role allows adding, needs approval to void and may not settle.
        Assert.Equal(("Allowed", "NeedsApproval", "NotAllowed"), (permissions.GetProperty("order.add").GetString(),
            permissions.GetProperty("order.void").GetString(), permissions.GetProperty("ticket.settle").GetString()));
        // The admin has every permission Allowed.
        Assert.All((await Json(admin.GetAsync("/api/auth/me"))).GetProperty("permissions").EnumerateObject(), p => Assert.Equal("Allowed", p.Value.GetString()));
        Assert.Equal(10, (await Json(waiter.GetAsync("/api/auth/session"))).GetProperty("idleLogoutMinutes").GetInt32());

        // Trace of refusals: the current PIN, a repeated digit, the admin's PIN 2580, and a PIN
        // with a letter.
        foreach (var (pin, code) in new[] { ("4826", "pin_unchanged"), ("2222", "pin_too_simple"), ("2580", "pin_taken"), ("12a4", "pin_invalid") })
            Assert.Equal((HttpStatusCode.BadRequest, code), await Fails(waiter.PostAsJsonAsync("/api/auth/pin/change", new { newPin = pin })));
        await Ok(waiter.PostAsJsonAsync("/api/auth/pin/change", new { newPin = "47190" }));
        Assert.Equal(5, await (await Ok(other.GetAsync("/api/auth/pin/max-length"))).Content.ReadFromJsonAsync<int>());
        await Ok(waiter.PostAsync("/api/auth/logout", null));
        // After logout the old session is refused with code "logout".
        Assert.Equal((HttpStatusCode.Unauthorized, "logout"), await Fails(waiter.GetAsync("/api/auth/session")));
        await server.SignIn(other, "47190");
    }

    [Fact]
    public async Task Pin_rules_on_the_database_keep_pins_unique_among_active_staff_and_generate_free_ones()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var owner = (await Json(admin.GetAsync("/api/auth/me"))).GetProperty("user").GetProperty("id").GetGuid();
        var gone = await Staff(admin, "Otieno", "waiter", "4826");
        // rowVersion 0 is the version of a person just created and never edited.
        await Ok(admin.PostAsJsonAsync($"/api/admin/staff/{gone}/deactivate", new { rowVersion = 0 }));
        await using var scope = server.Services.CreateAsyncScope();
        var rules = scope.ServiceProvider.GetRequiredService<PinRules>();

        // A null user means the check is for someone new, so the admin's PIN 2580 counts as taken.
        Assert.Equal("pin_taken", (await Assert.ThrowsAsync<DomainException>(() => rules.Check("2580", null, default))).Code);
        // Checking your own PIN against your own id is allowed.
        await rules.Check("2580", owner, default);   // one's own PIN
        // A deactivated person's PIN does not block reuse.
        await rules.Check("4826", null, default);    // an inactive person's PIN is free
        // Generate without a length gives four digits, and the result passes Check. Passing 6
        // gives six digits.
        var pin = await rules.Generate(null, default);
        Assert.Matches("^[0-9]{4}$", pin);
        await rules.Check(pin, null, default);
        Assert.Matches("^[0-9]{6}$", await rules.Generate(owner, default, 6));
    }

    [Fact]
    public async Task A_supervisors_pin_lets_a_cashiers_pay_out_through_once()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Bar Till");
        await Staff(admin, "Wanjiru", "cashier", "4826");
        await Supervisor(admin, "Baraka", "5937");
        // The day is opened before the shift, which then starts with a float of 1000.
        await Ok(admin.PostAsync("/api/day/open", null));
        var category = (await Json(admin.GetAsync("/api/admin/money/categories")))[0].GetProperty("id").GetGuid();
        var cashier = await server.SignIn(till, "4826");
        var shift = await Json(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 1000 } }));
        Task<HttpResponseMessage> PayOut() => cashier.PostAsJsonAsync($"/api/pos/shifts/{shift.GetProperty("id").GetGuid()}/pay-out",
            new { amount = 200, categoryId = category, note = "Ice from the shop" });
        Task<HttpResponseMessage> Approve(HttpClient on, string pin) => on.PostAsJsonAsync("/api/auth/approve", new { pin, permissionKey = "cash.expense" });

        // A cashier's pay-out needs approval, answered 428 with approval_required.
        Assert.Equal((HttpStatusCode.PreconditionRequired, "approval_required"), await Fails(PayOut()));
        // Approving one's own request is refused, and so is approving on a till with no signed-in
        // person.
        Assert.Equal((HttpStatusCode.Forbidden, "own_request"), await Fails(Approve(cashier, "4826")));
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Fails(Approve(till, "4826")));
        // The supervisor's PIN is entered on the cashier's session, and the response names the
        // approver.
        var approval = await Json(Approve(cashier, "5937"));
        Assert.Equal("Baraka", approval.GetProperty("approvedByName").GetString());
        // The header stays on every later request from this client.
        cashier.DefaultRequestHeaders.Add("X-Approval-Token", approval.GetProperty("approvalToken").GetString());
        // Trace: float 1000 minus a 200 pay-out leaves 800 expected in the drawer.
        Assert.Equal(800m, (await Json(PayOut())).GetProperty("expected").GetDecimal());
        // The header is still sent but the token is spent, so approval is required again.
        Assert.Equal((HttpStatusCode.PreconditionRequired, "approval_required"), await Fails(PayOut()));
    }

    [Fact]
    public async Task Staff_are_added_edited_given_new_pins_deactivated_and_reactivated_and_managers_stay_below_admins()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, _) = await server.Pair(admin, "Bar Till");
        var (till2, _) = await server.Pair(admin, "Kitchen Till");
        var roles = await Roles(admin);
        // adminPassword defaults to empty, which is allowed for roles that do not sign into the
        // admin site.
        Task<HttpResponseMessage> Create(HttpClient by, string name, string role, string pin, string adminPassword = "") =>
            by.PostAsJsonAsync("/api/admin/staff", new { name, roleId = roles[role], startingPin = pin, adminPassword });

        var created = await Json(Create(admin, "Otieno", "waiter", "4826"));
        Assert.Equal("4826", created.GetProperty("temporaryPin").GetString());
        var id = created.GetProperty("member").GetProperty("id").GetGuid();
        // Names must be unique ignoring case and surrounding spaces.
        Assert.Equal((HttpStatusCode.BadRequest, "name_taken"), await Fails(Create(admin, " otieno ", "waiter", "5826")));
        // The admin role needs an admin-site password, so an empty one is refused.
        Assert.Equal((HttpStatusCode.BadRequest, "password_required"), await Fails(Create(admin, "Juma", "admin", "5826")));
        await Supervisor(admin, "Baraka", "5937");
        Assert.Equal(["Akinyi Odhiambo", "Baraka", "Otieno"], Names(await Json(admin.GetAsync("/api/admin/staff"))));
        var waiter = await server.SignIn(till, "4826");

        // rowVersion 0 fits a person created above and never edited. The save moves the version
        // on, so the next save with 0 is stale.
        var updated = await Json(admin.PutAsJsonAsync($"/api/admin/staff/{id}", new { name = "Otieno Ouma", roleId = roles["cashier"], adminPassword = "", rowVersion = 0 }));
        Assert.Equal(("Otieno Ouma", "Cashier"), (updated.GetProperty("name").GetString(), updated.GetProperty("roleName").GetString()));
        Assert.Equal((HttpStatusCode.Conflict, "stale"), await Fails(admin.PutAsJsonAsync($"/api/admin/staff/{id}", new { name = "Otieno", roleId = roles["waiter"], adminPassword = "", rowVersion = 0 })));
        // The version comes from the update's response. After the PIN reset, the person's existing
        // session ends with pin_reset.
        var reset = await Json(admin.PostAsJsonAsync($"/api/admin/staff/{id}/reset-pin", new { generate = true, rowVersion = updated.GetProperty("rowVersion").GetInt64() }));
        Assert.Equal((HttpStatusCode.Unauthorized, "pin_reset"), await Fails(waiter.GetAsync("/api/auth/session")));
        var pin = reset.GetProperty("temporaryPin").GetString()!;
        waiter = await server.SignIn(till, pin);
        // Each step passes the rowVersion from the previous step's response to avoid a stale
        // conflict.
        var off = await Json(admin.PostAsJsonAsync($"/api/admin/staff/{id}/deactivate", new { rowVersion = reset.GetProperty("member").GetProperty("rowVersion").GetInt64() }));
        Assert.False(off.GetProperty("active").GetBoolean());
        Assert.Equal((HttpStatusCode.Unauthorized, "deactivated"), await Fails(waiter.GetAsync("/api/auth/session")));
        // A deactivated person's PIN is refused outright, not locked.
        Assert.Equal((HttpStatusCode.Unauthorized, "login_rejected"), await Fails(till.PostAsJsonAsync("/api/auth/pin", new { pin })));
        var back = await Json(admin.PostAsJsonAsync($"/api/admin/staff/{id}/reactivate", new { generate = true, rowVersion = off.GetProperty("rowVersion").GetInt64() }));
        await server.SignIn(till, back.GetProperty("temporaryPin").GetString()!);

        var supervisor = await server.SignIn(till2, "5937");
        var owner = (await Json(admin.GetAsync("/api/auth/me"))).GetProperty("user").GetProperty("id").GetGuid();
        // The supervisor's staff list holds only the person below them, not the admin or
        // themselves.
        Assert.Equal(["Otieno Ouma"], Names(await Json(supervisor.GetAsync("/api/admin/staff"))));
        // The admin's record is hidden from the supervisor as 404, not 403.
        Assert.Equal((HttpStatusCode.NotFound, "not_found"), await Fails(supervisor.GetAsync($"/api/admin/staff/{owner}")));
        // A supervisor cannot give out the admin role, even with a password supplied.
        Assert.Equal((HttpStatusCode.Forbidden, "role_not_assignable"), await Fails(Create(supervisor, "Kamau", "admin", "6048", "kamau-password")));
        // The only admin cannot be deactivated, whatever rowVersion is sent.
        Assert.Equal((HttpStatusCode.BadRequest, "last_admin"), await Fails(admin.PostAsJsonAsync($"/api/admin/staff/{owner}/deactivate", new { rowVersion = 1 })));
    }

    [Fact]
    public async Task Permissions_save_against_their_version_within_the_rules_and_roles_are_added_renamed_and_deleted()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var grid = await Json(admin.GetAsync("/api/admin/permissions"));
        var roles = await Roles(admin);
        var version = grid.GetProperty("version").GetString();
        // Save captures version once and never refreshes it, so after one successful save the next
        // one is stale.
        Task<HttpResponseMessage> Save(string role, string key, string value) =>
            admin.PutAsJsonAsync("/api/admin/permissions", new { version, changes = new[] { new { roleId = roles[role], permissionKey = key, value } } });

        foreach (var (role, key, value, code) in new[]
        {
            ("admin", "permissions.manage", "NotAllowed", "permission_locked"),
            ("cashier", "ticket.settle", "NeedsApproval", "permission_not_approvable"),
            ("admin", "staff.manage", "NotAllowed", "invalid_fields"),   // nobody active could manage staff
        })
            Assert.Equal((HttpStatusCode.BadRequest, code), await Fails(Save(role, key, value)));
        var saved = await Json(Save("waiter", "order.gift", "NeedsApproval"));
        // Cells are keyed by role id as a string, then by permission key.
        Assert.Equal("NeedsApproval", saved.GetProperty("cells").GetProperty(roles["waiter"].ToString()).GetProperty("order.gift").GetString());
        Assert.Equal((HttpStatusCode.Conflict, "stale"), await Fails(Save("waiter", "order.discount", "NeedsApproval")));

        var copy = await Json(admin.PostAsJsonAsync("/api/admin/roles", new { name = "Head Cashier", copyFromRoleId = roles["cashier"] }));
        // Roles is read again so the new role can be looked up by its name.
        roles = await Roles(admin);
        // The copied role's cells must equal the source role's, compared as raw JSON text.
        Assert.Equal(copy.GetProperty("cells").GetProperty(roles["cashier"].ToString()).ToString(), copy.GetProperty("cells").GetProperty(roles["Head Cashier"].ToString()).ToString());
        Assert.Equal((HttpStatusCode.BadRequest, "name_taken"), await Fails(admin.PostAsJsonAsync("/api/admin/roles", new { name = " head cashier" })));
        // After the rename the dictionary still maps "Head Cashier" to the same id, which the
        // later calls rely on.
        await Ok(admin.PutAsJsonAsync($"/api/admin/roles/{roles["Head Cashier"]}", new { name = "Senior Cashier", rowVersion = 0 }));
        Assert.Equal((HttpStatusCode.Conflict, "stale"), await Fails(admin.PutAsJsonAsync($"/api/admin/roles/{roles["Head Cashier"]}", new { name = "Till Lead", rowVersion = 0 })));
        Assert.Equal((HttpStatusCode.BadRequest, "role_built_in"), await Fails(admin.DeleteAsync($"/api/admin/roles/{roles["waiter"]}")));
        await Ok(admin.PostAsJsonAsync("/api/admin/staff", new { name = "Wanjiru", roleId = roles["Head Cashier"], startingPin = "4826", adminPassword = "" }));
        Assert.Equal((HttpStatusCode.BadRequest, "role_in_use"), await Fails(admin.DeleteAsync($"/api/admin/roles/{roles["Head Cashier"]}")));
        var runner = (await Json(admin.PostAsJsonAsync("/api/admin/roles", new { name = "Runner" }))).GetProperty("roles").EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Runner");
        // Deleting returns the remaining roles under "roles", and the deleted role is no longer
        // among them.
        Assert.DoesNotContain("Runner", Names(await Json(admin.DeleteAsync($"/api/admin/roles/{runner.GetProperty("id")}")), "roles"));

        var history = (await Json(admin.GetAsync("/api/admin/permissions/history"))).EnumerateArray()
            .Select(h => $"{h.GetProperty("what")}: {h.GetProperty("role")} {h.GetProperty("key")} {h.GetProperty("old")}→{h.GetProperty("new")}").ToList();
        // History lists newest first. Role-level entries have no key, which leaves a double space
        // in the formatted line.
        Assert.Equal(["Role deleted: Runner  Runner→", "Role added: Runner  →Runner", "Role renamed: Senior Cashier  Head Cashier→Senior Cashier",
            "Role added: Head Cashier  →Head Cashier", "Permission changed: Waiter order.gift NotAllowed→NeedsApproval"], history);
    }

    [Fact]
    public async Task A_till_on_the_live_hub_hears_the_jobs_events_and_reads_online_while_connected()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var (till, id) = await server.Pair(admin, "Bar Till");
        var otieno = await Staff(admin, "Otieno", "waiter", "4826");
        // A concurrent queue, because hub callbacks can run on other threads while the test polls.
        var heard = new ConcurrentQueue<(string Name, JsonElement Payload)>();
        await using var hub = server.Hub(till.DefaultRequestHeaders.GetValues("X-Device-Token").Single());
        // The handler is registered before StartAsync, so events sent right after connecting are
        // not missed.
        hub.On<string, JsonElement>("event", (name, payload) => heard.Enqueue((name, payload)));
        await hub.StartAsync();
        async Task Heard(string name, string field, Guid value)
        {
            // Polls every 100 ms for up to 150 rounds, about 15 seconds, before the assert below
            // fails.
            for (var i = 0; i < 150 && !heard.Any(Is); i++) await Task.Delay(100);
            Assert.Contains(heard, Is);
            bool Is((string Name, JsonElement Payload) e) => e.Name == name && e.Payload.TryGetProperty(field, out var v) && v.GetGuid() == value;
        }

        // The till's own online event carries its id under "id". The kitchen till's event below
        // carries it under "terminalId".
        await Heard("terminal.status", "id", id);   // came online
        Assert.Equal("Online", (await Json(admin.GetAsync("/api/admin/terminals")))[0].GetProperty("status").GetString());
        await Ok(admin.PostAsJsonAsync($"/api/admin/staff/{otieno}/reset-pin", new { generate = true, rowVersion = 0 }));
        await Heard("user.pin_reset", "userId", otieno);
        var (_, kitchen) = await server.Pair(admin, "Kitchen Till");
        await Heard("terminal.status", "terminalId", kitchen);
        // The kitchen till never joined the hub, so it reads Offline. It is row 1 after the first
        // till.
        Assert.Equal("Offline", (await Json(admin.GetAsync("/api/admin/terminals")))[1].GetProperty("status").GetString());
    }
}
