/*
 * Immutable value records for software updates: a published feed that maps string keys to assets,
 * a check result, an apply request and package details; none of them contains logic.
 */
namespace Jalnovo.Application.Updates;

/// <summary>
/// Size is nullable, so an asset can be described without a known byte length.
/// </summary>
public sealed record UpdateAsset(string Url, string Sha256, string Signature, long? Size);

public sealed record UpdateFeed(
    string Version,
    string MinimumTerminalVersion,
    DateTimeOffset? PublishedAt,
    string Notes,
    IReadOnlyDictionary<string, UpdateAsset> Server);

public sealed record UpdateCheck(
    string Current,
    string Latest,
    bool Available,
    string Notes,
    bool CanInstallHere,
    string CantInstallReason,
    bool DayOpen,
    string Error);

public sealed record ApplyUpdateRequest(bool Force, string Confirm);

public sealed record UpdatePackageInfo(
    string Version,
    string Platform,
    string File,
    string Sha256,
    string Signature,
    string Notes);
