namespace Jalnovo.Application.Files;

/// <summary>The bytes of stored files, kept outside the database under the file's id.</summary>
public interface IFileStorage
{
    Task Save(Guid fileId, Stream content, CancellationToken ct = default);
    /// <summary>Null when there is no such file.</summary>
    Stream? Open(Guid fileId);
}
