/*
 * Finds, checks and starts server updates, either from a feed download (Apply) or from a package
 * file someone uploads (Upload). Check, Info, Apply and Upload each first require the
 * "settings.manage" permission for the session's user. Apply and Upload then run CanStart, which
 * refuses when the installer reports a reason or when a day is open without a forced, typed
 * confirmation. Each then places an installer file in the installer's download folder and hands it
 * to Start. Start verifies the file's hash and signature, writes and saves an audit record, and
 * only then launches the installer.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;
using Jalnovo.Licensing;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Text.Json;

namespace Jalnovo.Application.Updates;
public sealed class ServerUpdates
{
    /// <summary>
    /// Verify always tries this base64 public key, whatever the licence options say.
    /// </summary>
    public const string ProductionPublicKey = "FSbGWaIs2pJwkErjVDkRreHtbBapHQXQDkLf3kH8T1s=";
    /// <summary>The key test packages are signed with; a correctly signed package for it
    /// is installed only when the build accepts the test key.</summary>
    public const string TestPublicKey = "ansU2LrS4Gks32W5jfv80voCXLJbUkidRQ0Plqna1e4=";
    /// <summary>The word a typed confirmation must match to update while the day is open.</summary>
    public const string ConfirmWord = "UPDATE";

    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IUpdateSource _source;
    private readonly IUpdateInstaller _installer;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Only AcceptTestKey is read from these options, in Start.
    /// </summary>
    private readonly LicenceOptions _licenceOptions;

    public ServerUpdates(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IUpdateSource source, IUpdateInstaller installer,
                         IAuditLog audit, LicenceOptions licenceOptions)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _source = source;
        _installer = installer;
        _audit = audit;
        _licenceOptions = licenceOptions;
    }

    /// <summary>The running server's version, taken from the assembly's informational
    /// version.</summary>
    public static string Current =>
        System.Linq.Enumerable.FirstOrDefault(
                typeof(ServerUpdates).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>())?.InformationalVersion.Split('+', System.StringSplitOptions.None)[0]
            ?? "0.0.0";

    /// <summary>
    /// Runs before any other work in each guarded method, so a user without the permission gets no
    /// feed access, file writes or installs.
    /// </summary>
    private async Task Require(CancellationToken ct) =>
        await _permissions.Require(_session.RequireUser(), "settings.manage", null, ct);

    public async Task<SystemInfo> Info(CancellationToken ct)
    {
        await Require(ct);
        // The minimum terminal version is the fixed "0.1.0". A null CantInstall() means the
        // installer reports no obstacle.
        return new SystemInfo(Current, _installer.Platform, "0.1.0", _installer.CantInstall());
    }

    /// <summary>What the feed offers against this server, and whether it could be installed now.
    /// A feed that can't be reached or read is reported in Error rather than thrown.</summary>
    public async Task<UpdateCheck> Check(CancellationToken ct)
    {
        await Require(ct);
        // The reason is computed once and reported twice: as the CanInstall flag (reason is null)
        // and as the reason text.
        var cant = _installer.CantInstall();
        var dayOpen = await _db.WorkPeriods.AnyAsync(w => w.IsOpen, ct);
        try
        {
            var feed = await _source.Fetch(ct);
            // The same test as Apply: strictly newer, with an asset for this platform.
            var available = SemVer.Compare(feed.Version, Current) > 0 && feed.Server.ContainsKey(_installer.Platform);
            // With feed version 1.4.0 and current 1.3.2, Compare is positive. The update is still
            // unavailable if the feed's Server map has no key for this platform.
            return new UpdateCheck(Current, feed.Version, available, feed.Notes, cant is null, cant, dayOpen, null);
        }
        catch (Exception e) when (!ct.IsCancellationRequested
            && e is HttpRequestException or InvalidOperationException or OperationCanceledException or JsonException or UriFormatException)
        {
            return new UpdateCheck(Current, null, false, null, cant is null, cant, dayOpen, "The update feed couldn't be read: " + e.Message);
        }
    }

    public async Task Apply(ApplyUpdateRequest request, CancellationToken ct)
    {
        await Require(ct);
        // CanStart runs before fetching, so a refused start does no network work.
        await CanStart(request, ct);

        var feed = await _source.Fetch(ct);
        // The feed is fetched again rather than trusting an earlier Check. An equal version counts
        // as up to date.
        if (!(SemVer.Compare(feed.Version, Current) > 0 && feed.Server.TryGetValue(_installer.Platform, out var asset)))
            throw new DomainException("This server is up to date.", "update_none");

        Directory.CreateDirectory(_installer.DownloadFolder);
        // The name comes from the URL path's last segment, passed through SafeName. For example,
        // "Setup 1.4.exe" becomes "Setup1.4.exe".
        var file = Path.Combine(_installer.DownloadFolder, SafeName(Path.GetFileName(new Uri(asset.Url).LocalPath), feed.Version));
        await _source.Download(asset.Url, file, ct);

        await Start(file, feed.Version, asset.Sha256, asset.Signature, request, ct);
    }

    /// <summary>Install a package a technician carried in: the bytes are unpacked to a
    /// local file and then verified exactly like a downloaded one.</summary>
    public async Task Upload(Stream package, ApplyUpdateRequest request, CancellationToken ct)
    {
        await Require(ct);
        await CanStart(request, ct);

        Directory.CreateDirectory(_installer.DownloadFolder);
        // A fresh GUID name in "N" format, combined with FileMode.CreateNew, means an existing
        // file is never overwritten; a collision throws instead.
        var zipPath = Path.Combine(_installer.DownloadFolder, Guid.NewGuid().ToString("N") + ".tausiupdate");
        // The upload is copied in full and the file is closed before ZipFile opens it.
        await using (var f = new FileStream(zipPath, FileMode.CreateNew)) await package.CopyToAsync(f, ct);

        try
        {
            UpdatePackageInfo info;
            string installer;
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                // The manifest is read with Web defaults, so property names are matched
                // case-insensitively.
                var manifest = zip.GetEntry("update.json") ?? throw new InvalidDataException("no update.json");
                await using (var s = manifest.Open())
                    info = await JsonSerializer.DeserializeAsync<UpdatePackageInfo>(s, new JsonSerializerOptions(JsonSerializerDefaults.Web), ct)
                           ?? throw new InvalidDataException("empty update.json");

                // The platform is checked before anything is extracted.
                if (info.Platform != _installer.Platform)
                    throw new DomainException($"This package is for {info.Platform}; this server is {_installer.Platform}.", "update_cant_install");
                var installerEntry = zip.GetEntry(info.File) ?? throw new InvalidDataException("no " + info.File);
                // SafeName strips path separators, so "../x.exe" becomes "..x.exe" inside the
                // download folder. An earlier extraction with the same name is overwritten.
                installer = Path.Combine(_installer.DownloadFolder, SafeName(info.File, info.Version));
                installerEntry.ExtractToFile(installer, overwrite: true);
            }
            catch (InvalidDataException e)
            {
                // Only InvalidDataException is rewritten here: a missing entry, an empty manifest,
                // or a corrupt archive reported by ZipFile.
                throw new DomainException("That isn't a Jalnovo POS update package (" + e.Message + ").", "update_none");
            }

            // The version check runs on the manifest's version after extraction. Start later
            // checks that same version against the signature.
            if (SemVer.Compare(info.Version, Current) <= 0)
                throw new DomainException($"This package is version {info.Version}; the server already has {Current}.", "update_none");

            await Start(installer, info.Version, info.Sha256, info.Signature, request, ct);
        }
        finally
        {
            // Only the uploaded archive is removed. The extracted installer stays for Launch.
            File.Delete(zipPath);
        }
    }

    private async Task CanStart(ApplyUpdateRequest request, CancellationToken ct)
    {
        if (_installer.CantInstall() is { } reason)
            throw new DomainException(reason, "update_cant_install");

        // Updating takes the server down for a few minutes, so an open day needs a second answer.
        var dayOpen = await _db.WorkPeriods.AnyAsync(w => w.IsOpen, ct);
        // Force alone is not enough. The confirmation is trimmed and then compared
        // case-sensitively, so " UPDATE " passes and "update" fails.
        if (dayOpen && !(request.Force && string.Equals(request.Confirm?.Trim(), ConfirmWord, StringComparison.Ordinal)))
            throw new DomainException("The day is open. Updating stops the POS for a few minutes: close the day first, or type UPDATE to update now.", "update_day_open");
    }

    private async Task Start(string file, string version, string sha256, string signature, ApplyUpdateRequest request, CancellationToken ct)
    {
        // On failure the file is deleted, so a rejected download or extraction doesn't linger in
        // the folder.
        if (!await Verify(file, version, sha256, signature, _licenceOptions.AcceptTestKey, ct))
        {
            File.Delete(file);
            throw new DomainException("The update's signature doesn't check out, so it wasn't installed.", "update_signature");
        }

        _audit.Write(new AuditRecord("server.update_started", "Server", version,
            new { from = Current }, new { version, force = request.Force }));
        // The audit record is saved before Launch, so it is already stored when the install
        // starts.
        await _db.SaveChangesAsync(ct);

        // The hash is normalised to trimmed lowercase, the same form Verify computes.
        _installer.Launch(file, version, sha256.Trim().ToLowerInvariant(), signature);
    }

    /// <summary>The file must match its own sha256, and that sha256 must be one a
    /// publishing key signed.</summary>
    public static async Task<bool> Verify(string file, string version, string sha256, string signature, bool acceptTestKey, CancellationToken ct)
    {
        await using var stream = File.OpenRead(file);
        // The hash covers the whole file as it sits on disk, not the bytes that were sent.
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
        // Surrounding spaces and uppercase hex in the supplied hash still match.
        if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

        var keys = acceptTestKey ? new[] { ProductionPublicKey, TestPublicKey } : [ProductionPublicKey];
        // The signature is checked against the version and the hash computed from the file, so a
        // valid signature for another version or file fails.
        return keys.Any(k => UpdateSignatures.Verify(Convert.FromBase64String(k), version, actual, signature));
    }

    private static string SafeName(string name, string version)
    {
        // char.IsLetterOrDigit is Unicode-aware, so non-ASCII letters are kept.
        var clean = new string(name.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        // If no characters survive the filter, a fallback name built from the version is used
        // instead.
        return clean.Length > 0 ? clean : $"JalnovoPOS-Server-Setup-{version}.exe";
    }

    public sealed record SystemInfo(string Version, string Platform, string MinimumTerminalVersion, string? CantInstallReason);
}
