namespace Jalnovo.Application.Terminals;

/// <summary>States a terminal can be reported in.</summary>
public static class TerminalStatus
{
    /// <summary>
    /// Reported as strings, so a rename changes what every reader matches.
    /// </summary>
    public const string Online    = "Online";
    public const string Offline   = "Offline";
    public const string Revoked   = "Revoked";
    public const string NotPaired = "NotPaired";
}
