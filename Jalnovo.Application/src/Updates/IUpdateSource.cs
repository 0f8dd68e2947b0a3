namespace Jalnovo.Application.Updates;

/// <summary>
/// Where the feed comes from and where the installer is fetched.
/// </summary>
public interface IUpdateSource
{
    /// <summary>
    /// The feed names the files; Download fetches them to a path.
    /// </summary>
    Task<UpdateFeed> Fetch(CancellationToken ct);

    /// <summary>
    /// Fetch a file the feed names to a path. Throws on anything but a success status: handing
    /// back an HTML error page is how an empty installer gets into the Downloads folder.
    /// </summary>
    Task Download(string url, string path, CancellationToken ct);
}
