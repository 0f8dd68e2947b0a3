using Jalnovo.Application.Settings;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Printing;

/// <summary>One item line as a slip prints it. Amount is the line's gross; Discount comes off it.</summary>
public sealed record SlipLine(
    decimal Quantity,
    string Name,
    string? Options = null,
    decimal Amount = 0,
    decimal UnitPrice = 0,
    decimal VatRate = 0,
    decimal Vat = 0,
    string? ShortName = null,
    string? Note = null,
    bool VatExempt = false,
    bool IsGift = false,
    decimal Discount = 0,
    bool IsVoid = false);

/// <summary>How a slip is laid out on one printer: its width, the cut, the logo, and the print.* choices.</summary>
public sealed record SlipStyle(
    int Columns,
    bool Cut,
    MonoBitmap? Logo = null,
    string Currency = "KES",
    bool PoweredBy = false,
    bool VatAmounts = true,
    bool DispenseBold = true,
    bool DispenseAmounts = true,
    bool DispenseTotal = false)
{
    /// <summary>The style for <paramref name="printer"/>; the settings' defaults when none are given.</summary>
    public static SlipStyle For(Printer printer, MonoBitmap? logo, string currency, PrintSettings? settings = null)
    {
        var s = settings ?? PrintSettings.Default;
        return new(printer.Columns, printer.CutAfterSlip, logo, currency, s.PoweredByFooter, s.VatAmounts,
            s.DispenseBold, s.DispenseAmounts, s.DispenseTotal);
    }
}
