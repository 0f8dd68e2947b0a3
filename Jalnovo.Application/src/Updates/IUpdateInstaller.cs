namespace Jalnovo.Application.Updates;

/// <summary>
/// What the terminal does with a verified installer. An interface because "run this file" has
/// several shapes per platform, and the View-Model needs none of them.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// The platform tag the feed is searched by, so a release that has no installer for this
    /// platform does not show a build as available.
    /// </summary>
    string Platform { get; }

    /// <summary>
    /// Why this device cannot install, or <c>null</c> when it can.
    /// </summary>
    string? CantInstall();
    /// <summary>
    /// Where verified installers are saved before Launch is given a path.
    /// </summary>
    string DownloadFolder { get; }

    /// <summary>Start the installer. The app is expected to quit — nothing here waits for that.</summary>
    void Launch(string installer, string version, string sha256, string signature);
}
