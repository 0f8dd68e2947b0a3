/*
 * Changes a menu item's picture: Upload checks the declared length, reads the whole stream into
 * memory, rechecks the real size, and accepts only bytes that MoneyAttachments.Sniff identifies as
 * PNG or JPEG. The bytes go to IFileStorage under the new StoredFile's id before the StoredFile
 * row is added, then Saved audits, points the item at the file and saves. Remove skips all of this
 * when the item has no picture. Both paths require edit rights first and load the item through
 * Item, which throws NotFoundException when no item matches.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Files;
using Jalnovo.Application.Money;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Platform;

namespace Jalnovo.Application.Menu;

public sealed record ItemImageUpload(string FileName, string ContentType, long Length, Stream Content);

/// <summary>The item's picture after a change; the file is served publicly at /files/{id}.</summary>
public sealed record ItemImageDto(Guid ItemId, Guid? ImageFileId, long RowVersion);

/// <summary>Sets or removes a menu item's picture, kept through the file store like the logo.</summary>
public sealed class ItemImages(IJalnovoDb db, MenuAccess access, IFileStorage files, IAuditLog audit, TimeProvider clock)
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes, and a file of exactly this size passes both checks.
    /// </summary>
    public const long MaxBytes = 2 * 1024 * 1024;

    public async Task<ItemImageDto> Upload(Guid itemId, ItemImageUpload upload, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var item = await Item(itemId, ct);
        if (upload.Length is <= 0 or > MaxBytes)
            throw new DomainException("The picture must be smaller than 2 MB.", "file_size");

        // Read once: the type is judged by the bytes, and the size again by what was sent.
        using var buffer = new MemoryStream();
        await upload.Content.CopyToAsync(buffer, ct);
        if (buffer.Length > MaxBytes)
            throw new DomainException("The picture must be smaller than 2 MB.", "file_size");
        // Only the first eight bytes, or fewer for a shorter file, reach the sniffer, and the
        // stored content type comes from its answer; upload.ContentType is never consulted.
        var type = MoneyAttachments.Sniff(buffer.GetBuffer().AsSpan(0, (int)Math.Min(buffer.Length, 8)));
        if (type is not ("image/png" or "image/jpeg"))
            throw new DomainException("The picture must be a PNG or JPG image.", "file_type");

        var file = new StoredFile { FileName = Path.GetFileName(upload.FileName), ContentType = type,
            Size = buffer.Length, CreatedAt = clock.GetUtcNow() };
        // CopyToAsync left the position at the end, so without rewinding Save would start reading
        // past the data.
        buffer.Position = 0;
        await files.Save(file.Id, buffer, ct);
        db.StoredFiles.Add(file);
        return await Saved(item, file.Id, grant.ApprovedByUserId, ct);
    }

    public async Task<ItemImageDto> Remove(Guid itemId, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var item = await Item(itemId, ct);
        if (item.ImageFileId is null) return new ItemImageDto(item.Id, null, item.RowVersion);
        return await Saved(item, null, grant.ApprovedByUserId, ct);
    }

    private async Task<MenuItem> Item(Guid id, CancellationToken ct) =>
        await db.MenuItems.FirstOrDefaultAsync(i => i.Id == id, ct) ?? throw new NotFoundException("Item not found.");

    private async Task<ItemImageDto> Saved(MenuItem item, Guid? image, Guid? approvedBy, CancellationToken ct)
    {
        // Written before the assignment so that the old value records the picture being replaced.
        audit.Write(new AuditRecord("menu.item_changed", "MenuItem", item.Id.ToString(),
            new { item.ImageFileId }, new { ImageFileId = image }, approvedBy));
        item.ImageFileId = image;
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
        return new ItemImageDto(item.Id, item.ImageFileId, item.RowVersion);
    }
}
