using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Backups;

/// <summary>What's inside a backup</summary>
public sealed record BackupContents(
    string Business, DateTimeOffset CreatedAt, string Version, string Schema, string Provider, bool Encrypted);

public sealed record RestoreRequest(string Name, string Password, string ConfirmBusiness);

/// <summary>
/// While a restore is writing over the database, everyone else is held to a
/// maintenance message. Only one restore may run at a time.
/// </summary>
public sealed class MaintenanceGate
{
    private volatile string? _message;

    public string? Message => _message;

    public IDisposable Begin(string message)
    {
        // CompareExchange only sets the message when none is held, so two restores racing here
        // cannot both start; the loser gets a conflict instead of waiting.
        if (Interlocked.CompareExchange(ref _message, message, null) is not null)
            throw new ConflictException("A restore is already running.", "restore_running");
        return new End(this);
    }

    private sealed class End(MaintenanceGate gate) : IDisposable
    {
        /// <summary>
        /// Clearing the message reopens the gate; a second Dispose is harmless because it only
        /// writes null again.
        /// </summary>
        public void Dispose() => gate._message = null;
    }
}

public sealed class BackupAdmin(
    Abstractions.IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IBackupEngine engine, IAuditLog audit, Events.IPosEvents events, MaintenanceGate gate, TimeProvider clock)
{
    public const string RestoringMessage = "Server is restoring a backup";

    async Task Require(CancellationToken ct) =>
        await permissions.Require(session.RequireUser(), "settings.manage", null, ct);

    public async Task<IReadOnlyList<BackupRecord>> List(CancellationToken ct)
    {
        await Require(ct);
        return engine.List();
    }

    public async Task<BackupSettingsDto> Settings(CancellationToken ct)
    {
        await Require(ct);
        return engine.Settings();
    }

    public async Task<BackupSettingsDto> SaveSettings(SaveBackupSettingsRequest request, CancellationToken ct)
    {
        await Require(ct);

        var errors = new Dictionary<string, string>();
        if (!TimeOnly.TryParseExact(request.Time, "HH:mm", out _))
            errors["time"] = "Enter a time like 05:00.";
        if (!string.IsNullOrWhiteSpace(request.SecondTime) &&
            !TimeOnly.TryParseExact(request.SecondTime.Trim(), "HH:mm", out _))
            errors["secondTime"] = "Enter a time like 18:00, or leave it empty for no second backup.";
        if (!string.IsNullOrWhiteSpace(request.CopyFolder) && !Path.IsPathRooted(request.CopyFolder))
            errors["copyFolder"] = @"Enter a full folder path, e.g. E:\Backups or \\NAS\Jalnovo.";

        var before = engine.Settings();
        // A password is only demanded when turning on encryption with none stored yet; an empty
        // one later keeps the existing password.
        if (request.Encrypt && !before.HasPassword && string.IsNullOrEmpty(request.Password))
            errors["password"] = "Choose a password for the backups.";
        // Overwrites a "choose a password" error, since a short password was at least supplied.
        if (!string.IsNullOrEmpty(request.Password) && request.Password.Length < 8)
            errors["password"] = "At least 8 characters.";
        if (errors.Count > 0)
            throw new FieldErrorsException(errors, "Some values need fixing.");

        // A blank copy folder is stored as null, meaning no copy; otherwise it is trimmed.
        engine.SaveSettings(request with { CopyFolder = string.IsNullOrWhiteSpace(request.CopyFolder) ? null : request.CopyFolder.Trim() });

        var saved = engine.Settings();
        // The audit keeps before and after settings, which carry only whether a password exists.
        audit.Write(new AuditRecord("backup.settings_changed", "Setting", "backups",
            before, saved));
        await db.SaveChangesAsync(ct);
        return saved;
    }

    public async Task<BackupRecord> RunNow(CancellationToken ct)
    {
        await Require(ct);
        var written = await engine.Run(BackupReason.Manual, ct);
        audit.Write(new AuditRecord("backup.taken", "Backup", written.Name, null,
            new { written.Size, written.Verified, written.CopiedTo }));
        await db.SaveChangesAsync(ct);
        return written;
    }

    /// <summary>The path of a backup file on the server's disk, for downloading.</summary>
    public async Task<string> Download(string name, CancellationToken ct)
    {
        await Require(ct);
        // Download, Inspect and Restore all reject names the engine cannot resolve to a file.
        var path = engine.PathOf(name) ?? throw new NotFoundException("There is no backup by that name.");
        audit.Write(new AuditRecord("backup.downloaded", "Backup", name, null, null));
        await db.SaveChangesAsync(ct);
        return path;
    }

    /// <summary>What a backup holds — so the restore dialog can say which business it belongs to.</summary>
    public async Task<BackupContents> Inspect(string name, string? password, CancellationToken ct)
    {
        await Require(ct);
        var path = engine.PathOf(name) ?? throw new NotFoundException("There is no backup by that name.");
        return await engine.Inspect(path, password, ct);
    }

    /// <summary>
    /// Write a backup over the running database, telling connected clients before and after.
    /// </summary>
    public async Task Restore(RestoreRequest request, CancellationToken ct)
    {
        // Taken before the restore because the session's user may not survive it.
        var requester = session.RequireUser();
        await Require(ct);

        var path = engine.PathOf(request.Name) ?? throw new NotFoundException("There is no backup by that name.");
        var contents = await engine.Inspect(path, request.Password, ct);

        // Putting one shop's data under another's name is the mistake worth naming.
        var shop = (await Jalnovo.Application.Settings.SettingsRegistry.Load(db, ct)).String("business.name");
        // Passes when the backup's business matches this shop or the typed confirmation, ignoring
        // case and extra whitespace. A blank backup name never matches, so it always needs
        // neither.
        if (!SameName(contents.Business, shop) && !SameName(contents.Business, request.ConfirmBusiness))
            throw new DomainException(
                $"This backup is from '{contents.Business}', not '{shop}'. " +
                $"Type '{contents.Business}' to restore it anyway.", "backup_other_business");

        // Until the restore is recorded every other request is held off with the maintenance
        // message, and a second restore is refused.
        using var maintenance = gate.Begin(RestoringMessage);
        // Say it before the swap, while the tills can still be told.
        await events.Publish("server.restoring", new { }, ct);

        // Passing the password again because Inspect only read the contents; the restore itself
        // decrypts the file.
        await engine.Restore(path, request.Password, ct, true);

        // The requester may not exist in the restored database.
        var actorExists = await db.Users.AnyAsync(u => u.Id == requester.UserId, ct);
        // Written straight to the restored database rather than through the audit log, since the
        // actor may need a null user id.
        db.AuditEntries.Add(new Domain.Audit.AuditEntry
        {
            At = clock.GetUtcNow(),
            UserId = actorExists ? requester.UserId : null,
            Actor = actorExists ? null : requester.Name,
            Action = "backup.restored",
            EntityType = "Backup",
            EntityId = request.Name,
            NewValueJson = System.Text.Json.JsonSerializer.Serialize(
                new { contents.Business, contents.CreatedAt, contents.Version, RestoredBy = requester.Name }),
        });
        await db.SaveChangesAsync(ct);
        maintenance.Dispose();
        // Sent only after the audit entry is saved and the gate is open again, so tills reconnect
        // to a database that already records the restore.
        await events.Publish("server.restored", new { }, ct);
    }

    /// <summary>
    /// Whitespace runs collapse to one space, so "Corner  Shop " equals "corner shop". Null or
    /// blank a is never the same as anything.
    /// </summary>
    public static bool SameName(string a, string b) =>
        string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(a);

    static string Normalise(string s) => string.Join(' ', (s ?? "").Split((char[])[], StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>
/// Whether the last backup is recent, for the signed-in user.
/// </summary>
public sealed class BackupStatus(ICurrentSession session, IBackupEngine engine, TimeProvider clock)
{
    public BackupHealth Get()
    {
        session.RequireUser();
        return engine.Health(clock.GetUtcNow());
    }
}
