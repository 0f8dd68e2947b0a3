using System.Net.Http.Json;
using System.Text.Json;
using Jalnovo.Application.Terminals;

namespace Jalnovo.Infrastructure.Updates;

/// <summary>
/// Asks a candidate URL the one harmless question that identifies a Jalnovo server —
/// <c>GET /api/brand</c>. No login, no session: the answer is the business name,
/// which is not a secret.
/// </summary>
public sealed class ServerProbe : IServerProbe
{
    /// <summary>
    /// Shared static client with a short timeout: probes go to addresses that may not answer at
    /// all.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <inheritdoc />
    public async Task<string?> BusinessName(string serverUrl, CancellationToken ct)
    {
        try
        {
            // The URL is appended verbatim, so a trailing slash yields "//api/brand"; a malformed
            // URL surfaces as one of the caught exceptions.
            var brand = await Http.GetFromJsonAsync<Brand>(serverUrl + "/api/brand",
                new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
            return brand?.Name;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or NotSupportedException)
        {
            // Any failure collapses to null, so callers cannot tell an unreachable host from a
            // server that is not Jalnovo.
            return null;       // unreachable, timed out, or not Jalnovo
        }
    }

    /// <summary>Just the part of <c>/api/brand</c> this probe reads.</summary>
    private sealed record Brand(string? Name);
}
