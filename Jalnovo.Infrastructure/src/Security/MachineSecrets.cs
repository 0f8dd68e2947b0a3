namespace Jalnovo.Infrastructure.Security;

/// <summary>Secrets kept in this machine's configuration.</summary>
public static class MachineSecrets
{
    /// <summary>The connection string as the contexts use it. Nothing in this code stores it in a protected
    /// form yet, so a plain connection string passes as it is.</summary>
    public static string UnprotectConnectionString(string stored) => stored;
}
