using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Platform;

/// <summary>
/// A photographed expense slip (or similarly small attachment) — bytes on disk, not in the database;
/// this row carries the handle and the type. A plain record: nothing references it but a document.
/// </summary>
public class StoredFile : Entity
{
    /// <summary>
    /// This is the handle to the bytes on disk. The row never holds the file content.
    /// </summary>
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Reachable only through the authenticated endpoint, never the static URL.</summary>
    public bool IsPrivate { get; set; }
}
