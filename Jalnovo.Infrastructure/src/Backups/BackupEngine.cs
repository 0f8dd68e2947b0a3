/*
 * Takes, lists, inspects and restores database backups, and keeps their schedule, password and
 * outcomes in a small JSON store. Run and Restore share one semaphore, and Take is called only
 * from those two while it is held, so a backup and a restore never overlap. Take dumps the
 * database through the provider's IDatabaseDump, writes the manifest and the dump (sealed when
 * encryption is on and a password is set) into a .part file, renames it into place, then copies it
 * to the copy folder and records how that went. Restore checks the provider and schema, unpacks
 * the dump into a temporary file, can take a backup first, restores, then migrates. Every
 * read-modify-write of the store goes through Change.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Updates;
using Jalnovo.Domain.Common;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Jalnovo.Infrastructure.Backups;

/// <summary>
/// A backup is a zip, jalnovo-yyyyMMdd-HHmmss.tausibak in Jalnovo:BackupDirectory, holding a manifest
/// (backup.json) and the provider's own dump. With encryption on, the dump is sealed with AES-256-GCM in
/// 1 MiB chunks under a key drawn from the password (PBKDF2-SHA256, the salt in the manifest). The settings,
/// the backup password and what became of the runs are kept in backups.json in the config folder.
/// </summary>
public sealed class BackupEngine : IBackupEngine
{
    /// <summary>
    /// Used both to build backup names and to pick backup files out of the folder in List and
    /// PathOf.
    /// </summary>
    public const string Extension = ".tausibak";
    private const string ManifestEntry = "backup.json";
    /// <summary>
    /// 1 MiB is 1,048,576 bytes; each sealed chunk adds a 12-byte nonce and a 16-byte tag, 28
    /// bytes. A 2.5 MiB dump seals as chunks of 1, 1 and 0.5 MiB, 84 bytes longer. A dump of
    /// exactly 2 MiB gives two full chunks and an empty third, because only a short chunk ends the
    /// stream: 2 MiB plus 84 bytes.
    /// </summary>
    private const int Chunk = 1 << 20;
    private const int NonceAndTag = 12 + 16;

    private readonly BackupOptions _options;
    private readonly DatabaseProvider _provider;
    private readonly string _connection;
    private readonly string _folder;
    private readonly string _storeFile;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _clock;
    // One backup or restore at a time: the nightly run and a manual one never overlap.
    private readonly SemaphoreSlim _running = new(1, 1);
    /// <summary>
    /// Serializes every read and write of backups.json within this process.
    /// </summary>
    private readonly Lock _store = new();

    public BackupEngine(IOptions<JalnovoOptions> options, IOptions<DatabaseOptions> database, IConfiguration config,
        IHostEnvironment env, IServiceScopeFactory scopes, TimeProvider clock)
    {
        _options = options.Value.Backups;
        // A missing provider setting means Postgres.
        _provider = database.Value.Provider ?? DatabaseProvider.Postgres;
        _connection = MachineSecrets.UnprotectConnectionString(config.GetConnectionString(JalnovoOptions.ConnectionStringName) ?? "");
        // A relative BackupDirectory is resolved against the content root; an absolute one stays
        // as it is.
        _folder = Path.GetFullPath(options.Value.BackupDirectory, env.ContentRootPath);
        _storeFile = Path.Combine(ServerSecrets.Folder(options.Value, env.ContentRootPath), "backups.json");
        _scopes = scopes;
        _clock = clock;
    }

    /// <summary>
    /// Salt null means the dump is stored as is; Schema is the last applied migration id, or empty
    /// when there is none. Take always writes Verified as true.
    /// </summary>
    private sealed record Manifest(string Business, DateTimeOffset CreatedAt, string Version, string Schema, string Provider,
        BackupReason Reason, bool Verified, string File, string? Salt);

    /// <summary>
    /// Where a backup was copied, or why it wasn't; kept per backup file name.
    /// </summary>
    private sealed record Copy(string? CopiedTo, string? CopyError);

    /// <summary>
    /// The shape of backups.json; a missing file gives these defaults, so the first backup time is
    /// 05:00.
    /// </summary>
    private sealed class Stored
    {
        public string Time { get; set; } = "05:00";
        public string? SecondTime { get; set; }
        public string? CopyFolder { get; set; }
        public bool Encrypt { get; set; }
        public string? Password { get; set; }
        public DateTimeOffset? FailedAt { get; set; }
        public string? Failure { get; set; }
        public Dictionary<string, Copy> Copies { get; set; } = [];
    }

    /// <summary>
    /// Open and ReadManifest turn bad zips and bad JSON into DomainException, so a damaged or
    /// foreign file in the folder is skipped here instead of failing the whole list.
    /// </summary>
    public IReadOnlyList<BackupRecord> List()
    {
        if (!Directory.Exists(_folder)) return [];
        var copies = Read().Copies;
        var list = new List<BackupRecord>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*" + Extension))
        {
            Manifest m;
            try
            {
                using var zip = Open(file);
                m = ReadManifest(zip);
            }
            catch (DomainException)
            {
                continue; // not a backup this server can read
            }
            var name = Path.GetFileName(file);
            var copy = copies.GetValueOrDefault(name);
            list.Add(new BackupRecord(name, m.CreatedAt, m.Reason, new FileInfo(file).Length, m.Verified, m.Salt is not null,
                m.Business, m.Version, copy?.CopiedTo, copy?.CopyError));
        }
        // Newest first by the manifest's CreatedAt, not the file's time; Health takes the first
        // entry as the last backup.
        return [.. list.OrderByDescending(r => r.CreatedAt)];
    }

    public BackupSettingsDto Settings()
    {
        var s = Read();
        // Only whether a password is set goes out, never the password itself.
        return new BackupSettingsDto(s.Time, s.CopyFolder, s.Encrypt, !string.IsNullOrEmpty(s.Password), s.SecondTime);
    }

    public void SaveSettings(SaveBackupSettingsRequest request) => Change(s =>
    {
        s.Time = request.Time;
        // A blank second time is stored as null, and BackupScheduler.Next then uses the first time
        // alone.
        s.SecondTime = string.IsNullOrWhiteSpace(request.SecondTime) ? null : request.SecondTime.Trim();
        s.CopyFolder = request.CopyFolder;
        s.Encrypt = request.Encrypt;
        // An empty password keeps the one already set.
        if (!string.IsNullOrEmpty(request.Password)) s.Password = request.Password;
    });

    /// <summary>
    /// If ct is cancelled while waiting, WaitAsync throws before the semaphore is taken, so nothing
    /// is released.
    /// </summary>
    public async Task<BackupRecord> Run(BackupReason reason, CancellationToken ct)
    {
        await _running.WaitAsync(ct);
        try { return await Take(reason, ct); }
        finally { _running.Release(); }
    }

    /// <summary>
    /// "../x.tausibak" is refused because Path.GetFileName gives "x.tausibak", which differs from
    /// the name given.
    /// </summary>
    public string? PathOf(string name)
    {
        // A bare file name of this engine's kind only, so no name reaches outside the folder.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || !name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            return null;
        var path = Path.Combine(_folder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Reads only and doesn't take the semaphore. A blank password on a sealed backup fails in Key;
    /// a wrong one fails on the first chunk with the password error.
    /// </summary>
    public async Task<BackupContents> Inspect(string path, string? password, CancellationToken ct)
    {
        using var zip = Open(path);
        var m = ReadManifest(zip);
        if (m.Salt is not null)
        {
            // Opening the first chunk is enough to know the password.
            await using var entry = DumpEntry(zip, m).Open();
            await Unseal(entry, Stream.Null, Key(password, m), firstOnly: true, ct);
        }
        return new BackupContents(m.Business, m.CreatedAt, m.Version, m.Schema, m.Provider, m.Salt is not null);
    }

    public async Task Restore(string path, string password, CancellationToken ct, bool backupFirst)
    {
        await _running.WaitAsync(ct);
        Directory.CreateDirectory(_folder);
        // A unique name in the backup folder; the finally block deletes it whatever the outcome.
        var file = Path.Combine(_folder, $"restore-{Guid.NewGuid():N}.tmp");
        try
        {
            var dump = Dump();
            using (var zip = Open(path))
            {
                var m = ReadManifest(zip);
                // Both sides are IDatabaseDump.Provider strings, the manifest's written by Take at
                // backup time.
                if (m.Provider != dump.Provider)
                    throw new DomainException($"This backup is of a {m.Provider} database; this server uses {dump.Provider}.", "backup_other_provider");
                await using (var scope = _scopes.CreateAsyncScope())
                {
                    // An empty schema skips the check; a migration id this build doesn't know
                    // marks a backup from a newer version.
                    if (m.Schema.Length > 0 && !scope.ServiceProvider.GetRequiredService<IJalnovoDb>().Database.GetMigrations().Contains(m.Schema))
                        throw new DomainException($"This backup is from a newer version of Jalnovo POS ({m.Version}): update this server first.", "backup_newer");
                }
                await using var entry = DumpEntry(zip, m).Open();
                await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
                if (m.Salt is null) await entry.CopyToAsync(output, ct);
                else await Unseal(entry, output, Key(password, m), firstOnly: false, ct);
            }

            // The pre-restore backup comes after the dump is unpacked, so a wrong password or
            // damaged file fails before anything is taken or changed. Take is called directly
            // because this method already holds the one-slot semaphore, which Run would wait on
            // forever.
            if (backupFirst) await Take(BackupReason.BeforeRestore, ct);
            await dump.Restore(file, ct);

            // A backup from an older version gets this version's later migrations.
            await using var after = _scopes.CreateAsyncScope();
            await after.ServiceProvider.GetRequiredService<IJalnovoDb>().Database.MigrateAsync(ct);
        }
        finally
        {
            // File.Delete doesn't throw when the file was never created.
            File.Delete(file);
            _running.Release();
        }
    }

    /// <summary>
    /// Checks in order: a failure newer than the last backup, no backup, overdue, copy error, ok. A
    /// failure at 05:00 after yesterday's backup reports "failed"; a successful manual backup later
    /// that day hides it.
    /// </summary>
    public BackupHealth Health(DateTimeOffset now)
    {
        var last = List().FirstOrDefault();
        var s = Read();
        // Take never clears FailedAt; a newer backup only outranks it.
        if (s.FailedAt is { } failed && (last is null || failed > last.CreatedAt))
            return new BackupHealth("failed", last?.CreatedAt, "The last backup failed: " + s.Failure);
        if (last is null)
            return new BackupHealth("none", null, "No backup has been taken yet.");
        if (now - last.CreatedAt > BackupHealth.Overdue)
            return new BackupHealth("overdue", last.CreatedAt, $"The last backup is from {last.CreatedAt:yyyy-MM-dd HH:mm}, more than two days ago.");
        if (last.CopyError is not null)
            return new BackupHealth("copyFailed", last.CreatedAt, "The last backup was taken but not copied: " + last.CopyError);
        return new BackupHealth("ok", last.CreatedAt, $"The last backup is from {last.CreatedAt:yyyy-MM-dd HH:mm}.");
    }

    private async Task<BackupRecord> Take(BackupReason reason, CancellationToken ct)
    {
        // Read once, so a settings change during the run doesn't mix old and new values.
        var s = Read();
        var now = _clock.GetUtcNow();
        Directory.CreateDirectory(_folder);
        var name = $"jalnovo-{now:yyyyMMdd-HHmmss}{Extension}";
        // A second backup in the same UTC second gets "-2" before the extension, a third "-3".
        for (var n = 2; File.Exists(Path.Combine(_folder, name)); n++) name = $"jalnovo-{now:yyyyMMdd-HHmmss}-{n}{Extension}";
        var path = Path.Combine(_folder, name);
        // These names don't end in the extension, so List and PathOf never pick them up.
        var dumpFile = path + ".dump";
        var partial = path + ".part";
        var dump = Dump();
        Manifest m;
        try
        {
            await dump.Dump(dumpFile, ct);
            await using (var scope = _scopes.CreateAsyncScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<IJalnovoDb>();
                // Encryption turned on with no password set still gives a plain backup; the salt
                // is 16 random bytes, base64.
                var salt = s.Encrypt && !string.IsNullOrEmpty(s.Password) ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) : null;
                m = new Manifest((await SettingsRegistry.Load(db, ct)).String(SettingsRegistry.BusinessName), now, ServerUpdates.Current,
                    (await db.Database.GetAppliedMigrationsAsync(ct)).LastOrDefault() ?? "", dump.Provider, reason, true, dump.FileName, salt);
            }
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                await using (var manifest = zip.CreateEntry(ManifestEntry).Open())
                    await JsonSerializer.SerializeAsync(manifest, m, cancellationToken: ct);
                // Dumps come compressed already, and sealed bytes don't compress.
                await using var entry = zip.CreateEntry(m.File, CompressionLevel.NoCompression).Open();
                await using var input = File.OpenRead(dumpFile);
                if (m.Salt is null) await input.CopyToAsync(entry, ct);
                else await Seal(input, entry, Key(s.Password, m), ct);
            }
            // The zip is closed before the rename, so the folder never holds a half-written backup
            // under its real name.
            File.Move(partial, path);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation isn't kept as a failure; other errors are recorded for Health and
            // thrown on.
            Change(x => { x.FailedAt = now; x.Failure = e.Message; });
            throw;
        }
        finally
        {
            File.Delete(dumpFile);
            // After a successful Move the .part file no longer exists and this does nothing.
            File.Delete(partial);
        }

        string? copiedTo = null, copyError = null;
        // Outside the try above: a copy that fails leaves the backup in place and is only
        // recorded. File.Copy doesn't overwrite, so a same-named file in the copy folder shows up
        // as a copy error.
        if (s.CopyFolder is { } folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.Copy(path, Path.Combine(folder, name));
                copiedTo = Path.Combine(folder, name);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                copyError = e.Message;
            }
        }
        Change(x =>
        {
            x.Copies[name] = new Copy(copiedTo, copyError);
            // Drops copy records for backups no longer in the folder, so the store doesn't grow
            // without bound.
            foreach (var gone in x.Copies.Keys.Where(k => !File.Exists(Path.Combine(_folder, k))).ToList()) x.Copies.Remove(gone);
        });
        return new BackupRecord(name, now, reason, new FileInfo(path).Length, m.Verified, m.Salt is not null, m.Business, m.Version,
            copiedTo, copyError);
    }

    /// <summary>
    /// Any provider other than SqlServer gets the Postgres tools; only the SQL Server dump is given
    /// the backup folder.
    /// </summary>
    private IDatabaseDump Dump() => _provider == DatabaseProvider.SqlServer
        ? new SqlServerDump(_connection, _options, _folder)
        : new PostgresDump(_connection, _options);

    private Stored Read()
    {
        lock (_store)
        {
            // A missing file, or one holding JSON null, gives the defaults.
            return File.Exists(_storeFile) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_storeFile)) ?? new() : new();
        }
    }

    /// <summary>
    /// Reading inside the lock means a settings save during a run and the run's own failure or copy
    /// record can't overwrite each other's fields.
    /// </summary>
    private void Change(Action<Stored> change)
    {
        lock (_store)
        {
            var s = Read();
            change(s);
            Directory.CreateDirectory(Path.GetDirectoryName(_storeFile)!);
            File.WriteAllText(_storeFile, JsonSerializer.Serialize(s));
        }
    }

    private static DomainException NotABackup() => new("That file isn't a Jalnovo POS backup, or it is damaged.", "backup_invalid");

    private static ZipArchive Open(string path)
    {
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw NotABackup(); }
    }

    private static Manifest ReadManifest(ZipArchive zip)
    {
        try
        {
            using var stream = zip.GetEntry(ManifestEntry)?.Open() ?? throw NotABackup();
            return JsonSerializer.Deserialize<Manifest>(stream) ?? throw NotABackup();
        }
        catch (Exception e) when (e is JsonException or InvalidDataException) { throw NotABackup(); }
    }

    private static ZipArchiveEntry DumpEntry(ZipArchive zip, Manifest m) => zip.GetEntry(m.File) ?? throw NotABackup();

    /// <summary>
    /// PBKDF2-SHA256 with 200,000 iterations gives a 32-byte AES-256 key; the same password and the
    /// manifest's salt give the same key at restore.
    /// </summary>
    private static byte[] Key(string? password, Manifest m) => string.IsNullOrEmpty(password)
        ? throw new DomainException("This backup is protected: enter its password.", "backup_password")
        : Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(m.Salt!), 200_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Each chunk is written as nonce, tag, ciphertext; a short chunk (maybe empty) ends the stream.</summary>
    private static async Task Seal(Stream input, Stream output, byte[] key, CancellationToken ct)
    {
        using var aes = new AesGcm(key, 16);
        var plain = new byte[Chunk];
        var sealedChunk = new byte[NonceAndTag + Chunk];
        for (long i = 0; ; i++)
        {
            // n is below Chunk only when the input has ended, possibly at zero.
            var n = await input.ReadAtLeastAsync(plain, Chunk, throwOnEndOfStream: false, ct);
            // A fresh random nonce for each chunk, kept in its first 12 bytes.
            RandomNumberGenerator.Fill(sealedChunk.AsSpan(0, 12));
            aes.Encrypt(sealedChunk.AsSpan(0, 12), plain.AsSpan(0, n), sealedChunk.AsSpan(NonceAndTag, n), sealedChunk.AsSpan(12, 16),
                Place(i, n < Chunk));
            await output.WriteAsync(sealedChunk.AsMemory(0, NonceAndTag + n), ct);
            if (n < Chunk) return;
        }
    }

    private static async Task Unseal(Stream input, Stream output, byte[] key, bool firstOnly, CancellationToken ct)
    {
        using var aes = new AesGcm(key, 16);
        var plain = new byte[Chunk];
        var sealedChunk = new byte[NonceAndTag + Chunk];
        for (long i = 0; ; i++)
        {
            // Reads one sealed chunk; fewer than 28 bytes can't hold a nonce and tag, so the file
            // is rejected.
            var n = await input.ReadAtLeastAsync(sealedChunk, sealedChunk.Length, throwOnEndOfStream: false, ct) - NonceAndTag;
            if (n < 0) throw NotABackup();
            try
            {
                aes.Decrypt(sealedChunk.AsSpan(0, 12), sealedChunk.AsSpan(NonceAndTag, n), sealedChunk.AsSpan(12, 16), plain.AsSpan(0, n),
                    Place(i, n < Chunk));
            }
            catch (AuthenticationTagMismatchException)
            {
                // Only the first chunk's mismatch is blamed on the password; a later one means the
                // file is damaged.
                throw i == 0 ? new DomainException("That isn't this backup's password.", "backup_password") : NotABackup();
            }
            await output.WriteAsync(plain.AsMemory(0, n), ct);
            // Inspect stops after the first chunk; a restore reads on to the short last chunk.
            if (n < Chunk || firstOnly) return;
        }
    }

    /// <summary>The chunk's number and whether it is the last, sealed with it, so chunks can't be
    /// reordered and a file cut short is noticed.</summary>
    private static byte[] Place(long index, bool last)
    {
        // For chunk 2, not last: 02 00 00 00 00 00 00 00 then 00; as the last it ends in 01.
        var place = new byte[9];
        BinaryPrimitives.WriteInt64LittleEndian(place, index);
        place[8] = last ? (byte)1 : (byte)0;
        return place;
    }
}
