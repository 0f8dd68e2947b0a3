using System.Text.Json;
using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Settings;

/// <summary>The value shape of a setting: how the editor draws it and how a save is checked.</summary>
public enum SettingType { Bool, Int, Decimal, String, Enum, List }

/// <summary>How bills, receipts and dispense slips are laid out, from the print.* settings.</summary>
public sealed record PrintSettings(bool LogoOnBill, bool PoweredByFooter, bool ShowVoidsOnReceipt, bool VatAmounts,
    bool DispenseBold, bool DispenseAmounts, bool DispenseTotal)
{
    public static PrintSettings From(SettingValues v) => new(
        v.Bool(SettingsRegistry.PrintLogoOnBill), v.Bool(SettingsRegistry.PrintPoweredByFooter),
        v.Bool(SettingsRegistry.PrintShowVoidsOnReceipt), v.Bool(SettingsRegistry.PrintVatAmounts),
        v.Bool(SettingsRegistry.PrintDispenseBold), v.Bool(SettingsRegistry.PrintDispenseAmounts),
        v.Bool(SettingsRegistry.PrintDispenseTotal));

    /// <summary>The defaults alone.</summary>
    public static readonly PrintSettings Default = From(SettingsRegistry.Read(null));
}

/// <summary>The payment and closing rules.</summary>
public sealed record PaymentSettings(bool MpesaCodeRequired, bool RecordBroughtBy, bool CloseVoidedWithoutReceipt)
{
    public static PaymentSettings From(SettingValues v) => new(
        v.Bool(SettingsRegistry.PaymentsMpesaCodeRequired), v.Bool(SettingsRegistry.PaymentsRecordBroughtBy),
        v.Bool(SettingsRegistry.TicketsCloseVoidedWithoutReceipt));

    public static async Task<PaymentSettings> Load(IJalnovoDb db, CancellationToken ct) => From(await SettingsRegistry.Load(db, ct));
}

/// <summary>The terminals' timing and visibility rules, from the pos.* settings.</summary>
public sealed record PosSettings(bool IdleLogoutEnabled, int IdleLogoutMinutes, bool LogoutAfterSettle, bool LogoutAfterPrint,
    bool ShowOthersTickets, int TableIdleMinutes, int ApprovalExpiryMinutes, bool ApprovalsFromOwnCounter)
{
    /// <summary>How long a session may sit unseen; never, when idle logout is off.</summary>
    public TimeSpan IdleLimit => IdleLogoutEnabled ? TimeSpan.FromMinutes(IdleLogoutMinutes) : TimeSpan.MaxValue;

    /// <summary>The idle minutes the terminal counts down, or null when idle logout is off.</summary>
    public int? IdleLogoutMinutesIfOn => IdleLogoutEnabled ? IdleLogoutMinutes : null;

    public TimeSpan TableIdleLimit => TimeSpan.FromMinutes(TableIdleMinutes);
    public TimeSpan ApprovalExpiry => TimeSpan.FromMinutes(ApprovalExpiryMinutes);

    public static PosSettings From(SettingValues v) => new(
        v.Bool(SettingsRegistry.PosIdleLogoutEnabled), v.Int(SettingsRegistry.PosIdleLogoutMinutes),
        v.Bool(SettingsRegistry.PosLogoutAfterSettle), v.Bool(SettingsRegistry.PosLogoutAfterPrint),
        v.Bool(SettingsRegistry.PosShowOthersTickets), v.Int(SettingsRegistry.PosTableIdleMinutes),
        v.Int(SettingsRegistry.PosApprovalExpiryMinutes), v.Bool(SettingsRegistry.PosApprovalsFromOwnCounter));

    public static async Task<PosSettings> Load(IJalnovoDb db, CancellationToken ct) => From(await SettingsRegistry.Load(db, ct));
}

/// <summary>A sample bill and receipt at a width, with unsaved values laid over the stored ones.</summary>
public sealed record ReceiptPreviewRequest(int Width, Dictionary<string, JsonElement>? Values);

public sealed record ReceiptPreviewDto(int Width, string Bill, string Receipt, string? LogoPng);
