namespace Jalnovo.Application.Terminals;

/// <summary>
/// Reads the business name off a server URL, so a waiter who typed an address that answers — but
/// is for a different business — is told rather than finding out when nothing happens.
/// </summary>
public interface IServerProbe
{
    /// <summary>
    /// The name is compared so an address that answers for another business is reported.
    /// </summary>
    Task<string> BusinessName(string serverUrl, CancellationToken ct);
}
