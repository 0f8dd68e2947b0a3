using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Files;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Platform;

namespace Jalnovo.Application.Money;

/// <summary>
/// Receipts attached to a money document.
/// </summary>
public sealed class MoneyAttachments(
    IJalnovoDb db,
    ICurrentSession session,
    MoneyAccess access,
    IPermissionService permissions,
    IFileStorage files,
    TimeProvider clock)
{
    public const long MaxBytes = 5 * 1024 * 1024;

    public async Task<AttachmentDto> Upload(FileUpload upload, CancellationToken ct)
    {
        var user = session.RequireUser();
        // Any level above NotAllowed may upload, unlike the category changes, which need Allowed.
        if (await permissions.Check(user, "cash.expense", ct) == PermissionValue.NotAllowed)
            throw new PermissionDeniedException("cash.expense");

        // This check uses the reported length to refuse an oversized upload before reading it.
        if (upload.Length <= 0 || upload.Length > MaxBytes)
            throw new DomainException("The receipt must be smaller than 5 MB.", "file_size");

        // Read the whole file into memory once, so its type can be checked from
        // the bytes themselves and the file cannot change size between the check
        // and the save.
        using var buffer = new MemoryStream();
        await upload.Content.CopyToAsync(buffer, ct);

        // The bytes actually read are checked again, because the reported length is not bound to
        // the stream.
        if (buffer.Length > MaxBytes)
            throw new DomainException("The receipt must be smaller than 5 MB.", "file_size");

        // The content type the upload reports is ignored. A file is what its bytes
        // say it is, so a PDF cannot be served as a picture.
        var contentType = Sniff(buffer.GetBuffer().AsSpan(0, (int)Math.Min(buffer.Length, 8)))
            ?? throw new DomainException("The receipt must be a JPG, PNG or PDF.", "file_type");

        var file = new StoredFile
        {
            FileName = Path.GetFileName(upload.FileName),
            ContentType = contentType,
            Size = buffer.Length,
            CreatedAt = clock.GetUtcNow(),
            IsPrivate = true,
        };

        // The copy left the position at the end. Without rewinding, storage would receive nothing.
        buffer.Position = 0;
        // The file is stored before its row is saved, so a saved row always has stored content
        // behind it.
        await files.Save(file.Id, buffer, ct);

        db.StoredFiles.Add(file);
        await db.SaveChangesAsync(ct);

        return new AttachmentDto(file.Id, file.FileName);
    }

    /// <summary>The file and its type, for a document the caller may see.</summary>
    public async Task<(Stream Stream, string ContentType, string FileName)?> Open(
        Guid documentId, CancellationToken ct)
    {
        // Reading a receipt needs the same cash book access as the document it hangs on.
        await access.RequireCashBook(session.RequireUser(), ct);

        var fileId = await db.MoneyDocuments.Where(d => d.Id == documentId).Select(d => d.AttachmentFileId)
            .FirstOrDefaultAsync(ct);
        // Both a missing document and a document with no attachment give null.
        if (fileId is not { } id) return null;

        var file = await db.StoredFiles.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, ct);
        var stream = file is null ? null : files.Open(id);
        // If the row or the stored content is missing, the result is null rather than an error.
        return stream is null ? null : (stream, file!.ContentType, file.FileName);
    }

    /// <summary>
    /// The kind of file a byte sequence actually is. Only these three, because
    /// anything else has no business on a document.
    /// </summary>
    public static string? Sniff(ReadOnlySpan<byte> head)
    {
        // Only the first eight bytes are passed in, which covers the longest signature checked
        // here.
        if (head.StartsWith<byte>([0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (head.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47])) return "image/png";
        if (head.StartsWith("%PDF"u8)) return "application/pdf";
        return null;
    }
}
