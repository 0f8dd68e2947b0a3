using System.Net.Http.Json;
using System.Text.Json;
using Jalnovo.Application.Updates;
using Microsoft.Extensions.Options;

namespace Jalnovo.Infrastructure.Updates;

/// <summary>
/// Update checks and downloads over HTTPS. The <see cref="HttpClient"/> is static —
/// one connection pool for the whole process.
/// </summary>
public sealed class HttpUpdateSource(IOptions<JalnovoOptions> options) : IUpdateSource
{
    /// <summary>
    /// The 30-minute timeout is for downloads of large installers; feed fetches cut themselves
    /// shorter with their own token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <inheritdoc />
    public async Task<UpdateFeed> Fetch(CancellationToken ct)
    {
        var url = Checked(options.Value.Updates.FeedUrl);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels after 20 seconds or when the caller cancels, whichever comes
        // first, so a stalled feed cannot hold a check for the full client timeout.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        return await Http.GetFromJsonAsync<UpdateFeed>(url, Json, timeout.Token)
            ?? throw new InvalidOperationException("The update feed is empty.");
    }

    /// <inheritdoc />
    public async Task Download(string url, string path, CancellationToken ct)
    {
        // Headers-only completion streams the body straight to disk instead of buffering a whole
        // installer in memory.
        using var response = await Http.GetAsync(Checked(url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Write then rename, so a download cut in half never masquerades as a file.
        await using var file = new FileStream(path + ".part", FileMode.Create);
        await response.Content.CopyToAsync(file, ct);
        // The handle must be closed before the move, or the rename can fail on a file still held
        // open.
        await file.DisposeAsync();
        File.Move(path + ".part", path, overwrite: true);
    }

    /// <summary>Only HTTPS feeds — an update that goes in the clear is no update at all.</summary>
    private static Uri Checked(string url)
    {
        var uri = new Uri(url);
        // Loopback addresses are exempt, so a local test server may use plain HTTP.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new InvalidOperationException("Updates are only fetched over HTTPS.");
        return uri;
    }
}
