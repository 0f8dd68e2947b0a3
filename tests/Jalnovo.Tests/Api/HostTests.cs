/*
 * Drives a fresh test server over HTTP through its first start and setup. Health and setup status
 * answer before setup, while admin and till routes are held back with coded refusals. The one-time
 * setup token sits in a file until setup finishes. Each test builds and disposes its own Server,
 * so no state carries from one test to the next.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace Jalnovo.Tests.Api;

public sealed class HostTests
{
    [Fact]
    public async Task A_new_server_migrates_seeds_answers_health_and_waits_for_setup_with_its_token_on_file()
    {
        await using var server = new Server();
        var client = server.CreateClient();

        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        var status = await client.GetFromJsonAsync<JsonElement>("/api/setup/status");
        // The till route is called before setup, so it must come back 403 with setup_required
        // rather than 401.
        var gated = await client.GetAsync("/api/pos/day");

        Assert.Equal("ok", health.GetProperty("database").GetString());
        Assert.False(status.GetProperty("isComplete").GetBoolean());
        // The token is two blocks of four capitals or digits joined by a hyphen, the same shape as
        // ABCD-2345.
        Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", File.ReadAllText(server.TokenFile).Trim());
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Equal("setup_required", (await gated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());

        // Under its old name the server kept its data in Nexagen.Api/data: the renamed server's default folder copies it.
        var root = Directory.CreateDirectory(Path.Combine(server.Folder, "Jalnovo.Api")).FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(server.Folder, "Nexagen.Api", "data")).FullName, "kept.txt"), "old");
        // The data directory setting is relative, so it resolves under the new content root, and
        // the copied file is looked for at root/data.
        await using var renamed = server.WithWebHostBuilder(b => b.UseContentRoot(root).UseSetting("Jalnovo:DataDirectory", "data"));
        // This request starts the rebuilt host, and the folder copy must be done by the time it
        // answers.
        await renamed.CreateClient().GetAsync("/api/health");
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data", "kept.txt")));
    }

    [Fact]
    public async Task After_setup_a_signed_in_route_wants_a_session_and_a_refusal_comes_back_as_its_code()
    {
        await using var server = new Server();
        var admin = await server.SetUp();
        var anonymous = server.CreateClient();

        var refused = await anonymous.GetAsync("/api/admin/staff");
        // Once setup is done, any token, right or not, is refused with 409.
        var again = await anonymous.PostAsJsonAsync("/api/setup/unlock", new { token = "ABCD-2345" });
        var staff = await admin.GetAsync("/api/admin/staff");

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("setup_complete", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.OK, staff.StatusCode);
        // Finishing setup removes the token file.
        Assert.False(File.Exists(server.TokenFile));
    }

    [Fact]
    public async Task A_wrong_setup_token_is_a_problem_with_its_code_and_the_tries_left()
    {
        await using var server = new Server();
        // On a fresh server, one wrong token leaves four tries, as the error text shows.
        var response = await server.CreateClient().PostAsJsonAsync("/api/setup/unlock", new { token = "ZZZZ-ZZZZ" });
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("setup_token_wrong", problem.GetProperty("code").GetString());
        Assert.Contains("4 tries left", problem.GetProperty("error").GetString());
    }
}
