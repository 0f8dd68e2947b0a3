using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Files;

namespace Jalnovo.Infrastructure.Files;

/// <summary>
/// Files kept under the data directory's "files" folder, one file per id.
/// The swappable part of <see cref="IFileStorage"/>.
/// </summary>
public sealed class LocalFileStorage : IFileStorage
{
    private readonly string _root;

    public LocalFileStorage(IOptions<JalnovoOptions> options, IHostEnvironment env)
        => _root = Path.Combine(Path.GetFullPath(options.Value.DataDirectory, env.ContentRootPath), "files");

    public async Task Save(Guid fileId, Stream content, CancellationToken ct = default)
    {
        // Creates the folder on first save, so nothing has to exist beforehand.
        Directory.CreateDirectory(_root);
        // File.Create overwrites, so saving the same id again replaces the earlier content.
        await using var file = File.Create(PathFor(fileId));
        await content.CopyToAsync(file, ct);
    }

    public Stream? Open(Guid fileId)
    {
        var path = PathFor(fileId);
        // Returns null for an unknown id rather than throwing; the caller owns and disposes the
        // stream.
        return File.Exists(path) ? File.OpenRead(path) : null;
    }

    /// <summary>
    /// The "N" format is 32 hex digits with no dashes, so the name holds only letters and digits.
    /// </summary>
    private string PathFor(Guid fileId) => Path.Combine(_root, fileId.ToString("N"));
}
