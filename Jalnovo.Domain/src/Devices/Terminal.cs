using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Devices;

/// <summary>
/// A till device; RowVersion guards concurrent edits, and pairing state lives in DeviceTokenHash
/// rather than in Active or RevokedAt.
/// </summary>
public class Terminal : VersionedEntity
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Only a hash is stored; IsPaired reads non-null here as paired, so clearing it unpairs the
    /// device.
    /// </summary>
    public string? DeviceTokenHash { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset? RevokedAt { get; set; }
    public Guid? DispensePrinterId { get; set; }
    public Printer? DispensePrinter { get; set; }
    public string? DispenseHeader { get; set; }
    public Guid? ReceiptPrinterId { get; set; }
    public Printer? ReceiptPrinter { get; set; }
    public Guid? PriceListId { get; set; }
    /// <summary>
    /// PriceListId and SellsFromLocationId are nullable, so code reading them must handle an unset
    /// value.
    /// </summary>
    public Guid? SellsFromLocationId { get; set; }
    public bool TrainingMode { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// Defaults to an empty JSON array, never null.
    /// </summary>
    public string LocalPrintersJson { get; set; } = "[]";   // diagnostics only

    /// <summary>
    ///   Internal device identity. Null until pairing is redeemed for this
    ///   terminal; the enforced rule is "not null ⇒ trusted".
    /// </summary>
    public bool IsPaired => DeviceTokenHash is not null;

    /// <summary>Per-terminal override, else the dispense printer's default, else the terminal name.</summary>
    public string? EffectiveDispenseHeader =>
        DispenseHeader ?? DispensePrinter?.DispenseHeader ?? Name;

    /// <summary>Set when sign-on running-PIN failures lock this device (per terminal). Null = not locked.</summary>
    public DateTimeOffset? PinLockedUntil { get; set; }
}
