using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Files;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Platform;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settings;

// Uploads, replaces, and removes the business logo.
public sealed class LogoCommands
{
    // Content types accepted for a logo upload.
    public static readonly string[] AllowedTypes = ["image/png", "image/jpeg"];

    // The upload size cap, in bytes.
    public const long MaxBytes = 2 * 1024 * 1024;

    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly IFileStorage _files;
    private readonly ILogoImages _images;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;
    private readonly TimeProvider _clock;

    public LogoCommands(IJalnovoDb db, ICurrentSession session,
                        IPermissionService permissions,
                        IApprovalTokenSource approval, IFileStorage files,
                        ILogoImages images, IAuditLog audit, IPosEvents events, TimeProvider clock)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _approval = approval;
        _files = files;
        _images = images;
        _audit = audit;
        _events = events;
        _clock = clock;
    }

    // Replaces the logo. `approvedBy` is null when settings.manage is held outright.
    public async Task<SettingsDto> Upload(LogoUpload upload, CancellationToken ct)
    {
        // The grant is required before any content is read, so a caller without settings.manage
        // never reaches the file checks or storage.
        PermissionGrant grant = await _permissions.Require(_session.RequireUser(),
            "settings.manage", _approval.ApprovalToken, ct);
        return await Store(upload, grant.ApprovedByUserId, null, ct);
    }

    // Saves a logo on behalf of a named actor. A null `approvedBy` writes the audit
    // row with no separate approver.
    public async Task<SettingsDto> Store(LogoUpload upload, Guid? approvedBy,
        string? actor, CancellationToken ct)
    {
        // The declared type is checked first; a later check requires the decoded image to agree
        // with it, so a renamed file of another format is refused.
        if (!AllowedTypes.Contains(upload.ContentType))
            throw new DomainException("The logo must be a PNG or JPG image.", "logo_type");
        // Zero-length uploads are rejected as well as oversized ones; the declared length is only
        // a claim, hence the second check after buffering.
        if (upload.Length is <= 0 or > MaxBytes)
            throw new DomainException("The logo must be smaller than 2 MB.", "logo_size");

        // Buffered once: the content is read again to check and re-encode it.
        using var buffer = new MemoryStream();
        await upload.Content.CopyToAsync(buffer, ct);
        // The declared length may differ from the bytes actually sent, so the buffered size is
        // checked against the same 2 MB cap.
        if (buffer.Length > MaxBytes)
            throw new DomainException("The logo must be smaller than 2 MB.", "logo_size");

        LogoImage? image = _images.Read(buffer.ToArray());
        if (image is null || image.ContentType != upload.ContentType)
            throw new DomainException("That file isn't a PNG or JPG picture.", "logo_type");

        BusinessSettings row = await Row(ct);
        DateTimeOffset now = _clock.GetUtcNow();
        // GetFileName drops any directory part the client sent, leaving only the last path
        // segment.
        string name = Path.GetFileName(upload.FileName);

        // The sender's file is kept as-is; the web PNG is preferred when the settings are shown.
        var original = new StoredFile { FileName = name,
            ContentType = image.ContentType, Size = buffer.Length, CreatedAt = now };
        // A name "logo.jpg" becomes "logo-web.png"; the web copy is always PNG whatever the upload
        // type.
        var web = new StoredFile { FileName = Path.ChangeExtension(name, null) + "-web.png",
            ContentType = "image/png", Size = image.WebPng.Length, CreatedAt = now };

        // CopyToAsync left the buffer at its end; without rewinding, the saved original would be
        // empty.
        buffer.Position = 0;
        await _files.Save(original.Id, buffer, ct);
        await _files.Save(web.Id, new MemoryStream(image.WebPng), ct);
        _db.StoredFiles.Add(original);
        _db.StoredFiles.Add(web);

        // The previous id is captured before overwriting so the audit row records the change from
        // old to new.
        Guid? old = row.LogoFileId;
        row.LogoFileId = original.Id;
        row.LogoWebFileId = web.Id;

        return await Saved(row, old, original.Id, approvedBy, ct, actor);
    }

    // Removes the logo by clearing the file references on the settings row.
    public async Task<SettingsDto> Remove(CancellationToken ct)
    {
        PermissionGrant grant = await _permissions.Require(_session.RequireUser(),
            "settings.manage", _approval.ApprovalToken, ct);
        BusinessSettings row = await Row(ct);
        Guid? old = row.LogoFileId;
        // With no logo there is nothing to audit, save or announce, so the current view is
        // returned unchanged.
        if (old is null)
            return SettingsView.Of(row.RowVersion, SettingsRegistry.Read(row), null);

        row.LogoFileId = null;
        row.LogoWebFileId = null;
        return await Saved(row, old, null, grant.ApprovedByUserId, ct);
    }

    private async Task<BusinessSettings> Row(CancellationToken ct) =>
        await _db.BusinessSettings.OrderBy(s => s.Id).FirstOrDefaultAsync(ct)
        ?? throw new NotFoundException("The business has not been set up yet.");

    // Shared save path: audit, persist, refresh the receipt logo cache, tell the
    // workstations. The change row carries the old and new file ids and the approving user.
    private async Task<SettingsDto> Saved(BusinessSettings row, Guid? old, Guid? logo, Guid? approvedBy,
                                    CancellationToken ct, string? actor = null)
    {
        _audit.Write(new AuditRecord("settings.logo_changed", "Setting", "business.logo",
            new { LogoFileId = old }, new { LogoFileId = logo }, approvedBy, Actor: actor));
        // Saved before the cache refresh and the event, so the refresh and the workstations read
        // the new file ids.
        await _db.SaveChangesAsync(ct);
        await _images.Refresh(ct);
        await _events.Publish("settings.changed", new { keys = new[] { "business.logo" } }, ct);
        // The web copy is preferred for display, falling back to the original; both are null after
        // removal.
        return SettingsView.Of(row.RowVersion, SettingsRegistry.Read(row), row.LogoWebFileId ?? row.LogoFileId);
    }
}
