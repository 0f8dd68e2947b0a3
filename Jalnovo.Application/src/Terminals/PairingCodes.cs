namespace Jalnovo.Application.Terminals;

/// <summary>
/// Result codes the pairing surface shares. These are strings in the API's JSON, so clients
/// match on the value, not the constant's name.
/// </summary>
public static class PairingCodes
{
    /// <summary>
    /// The value differs from the constant's name; clients match on "pairing_code".
    /// </summary>
    public const string CodeNotFound = "pairing_code";
    public const string AlreadyPaired = "already_paired";
    public const string LicenceLimit = "licence_limit";
}
