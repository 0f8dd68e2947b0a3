namespace Jalnovo.Application.Setup;

/// <summary>Licence settings: whether a key under test will do.</summary>
public sealed record LicenceOptions(bool AcceptTestKey);

/// <summary>What a lapsed licence holds back: pairing and the admin pages. Selling never is.</summary>
public enum LicensedFeature { Pairing, Menu, Inventory, Analytics, OfficeAdmin }

/// <summary>What the admin site shows of the licence, and what its banner is built from.</summary>
/// <remarks>
/// The key itself is not returned.
/// </remarks>
public sealed record LicenceStatusDto(
    string Status,
    bool IsTrial,
    string Edition,
    string Business,
    string? LicenceId,
    int TerminalLimit,
    int TerminalsUsed,
    DateTimeOffset? ExpiresAt,
    int? DaysLeft,
    DateTimeOffset? SupportUntil,
    bool OverLimit,
    string? Banner);

/// <summary>A key to put in.</summary>
public sealed record EnterLicenceRequest(string Key);
