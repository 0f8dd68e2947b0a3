namespace Jalnovo.Application.Updates;

/// <summary>
/// Update result codes; all values share the "update_" prefix, and clients match on the value.
/// </summary>
public static class UpdateCodes
{
    /// <summary>
    /// Returned when an update is refused because the day is open.
    /// </summary>
    public const string DayOpen = "update_day_open";

    /// <summary>The installer's bytes are not the feed's, or the bytes themselves are different
    /// from what was signed. Either way it is thrown away and never launched.</summary>
    public const string BadSignature = "update_signature";

    /// <summary>Already on the advertised version, so there is nothing to do.</summary>
    public const string NoUpdate = "update_none";

    /// <summary>
    /// The platform allows no hand-off of the installer on this device.
    /// </summary>
    public const string CantInstall = "update_cant_install";
}
