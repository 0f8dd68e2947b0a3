using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;

namespace Jalnovo.Domain.Settings;

/// <summary>The business's own settings: one row, the lowest Id wins. The built-in settings are
/// columns; every other setting lives in <see cref="OtherJson"/>, one object per section.</summary>
public class BusinessSettings : VersionedEntity
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Currency { get; set; } = "KES";
    /// <summary>An IANA or Windows id; blank means the server's own zone.</summary>
    public string TimeZone { get; set; } = "Africa/Nairobi";
    public string ReceiptFooter { get; set; } = "";
    /// <summary>The standard VAT rate in percent; prices include it.</summary>
    public decimal VatRate { get; set; } = 16m;
    public RoundingRule Rounding { get; set; } = RoundingRule.NearestOne;
    public PrintMode PrintMode { get; set; }
    /// <summary>The logo as uploaded, and its copy sized for the web.</summary>
    public Guid? LogoFileId { get; set; }
    public Guid? LogoWebFileId { get; set; }
    public string? OtherJson { get; set; }
}

/// <summary>Finds the business's time zone from the id it is stored as: IANA or Windows.</summary>
public static class BusinessTimeZone
{
    /// <summary>The zone for <paramref name="id"/>; the server's own zone when it is blank or unknown.</summary>
    public static TimeZoneInfo Find(string? id) =>
        !string.IsNullOrWhiteSpace(id) && TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out var zone) ? zone : TimeZoneInfo.Local;

    public static bool IsValid(string? id) =>
        !string.IsNullOrWhiteSpace(id) && TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out _);

    /// <summary>The id of the zone the server runs in.</summary>
    public static string ServerZoneId() => TimeZoneInfo.Local.Id;
}
