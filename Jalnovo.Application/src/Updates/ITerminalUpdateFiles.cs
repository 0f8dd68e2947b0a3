namespace Jalnovo.Application.Updates;

/// <summary>
/// Where the release files sit on disk, behind an interface so each host can resolve its own
/// location.
/// </summary>
public interface ITerminalUpdateFiles
{
    /// <summary>
    /// Each host resolves its own location, so the current release depends on the host.
    /// </summary>
    TerminalUpdate Current();

    /// <summary>
    /// The full path of a release file. Implementations join the name as given, so the caller
    /// must have checked the name first.
    /// </summary>
    string PathOf(string file);
}
