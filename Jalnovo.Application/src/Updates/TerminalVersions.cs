namespace Jalnovo.Application.Updates;

/// <summary>
/// The version information exchanged between terminals and the server.
/// </summary>
public static class TerminalVersions
{
    /// <summary>
    /// The oldest terminal build the server still talks to.  Builds that never report a version
    /// are treated as unversioned and let through.
    /// </summary>
    public const string Minimum = "0.1.0";

    /// <summary>
    /// Request header a terminal uses to report its own version.
    /// </summary>
    public const string Header = "X-Jalnovo-Version";
    /// <summary>
    /// Response header carrying the server's version.
    /// </summary>
    public const string ServerHeader = "X-Jalnovo-Server-Version";
    /// <summary>
    /// Error code given back when a terminal is rejected as too old.
    /// </summary>
    public const string UpdateRequiredCode = "terminal_update_required";

    /// <summary>
    /// An absent or unparseable version is never too old; only a parsed version below Minimum is,
    /// for example 0.0.9 against 0.1.0.
    /// </summary>
    public static bool TooOld(string? terminalVersion) =>
        SemVer.Parse(terminalVersion) is not null && SemVer.Compare(terminalVersion!, Minimum) < 0;
}
