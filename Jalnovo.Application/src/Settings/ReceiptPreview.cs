using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settings;

/// <summary>
/// Renders a sample bill and receipt with the supplied settings values and width: the real
/// formatter, with the unsaved values the owner fills in on screen. Nothing is saved, audited, or printed.
/// Settings are administration, so the settings.manage check comes first.
/// </summary>
public sealed class ReceiptPreview(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IApprovalTokenSource approval, ILogoProvider logos, ILogoImages images, TimeProvider clock)
{
    private readonly IJalnovoDb _db = db;
    private readonly ICurrentSession _session = session;
    private readonly IPermissionService _permissions = permissions;
    private readonly IApprovalTokenSource _approval = approval;
    private readonly ILogoProvider _logos = logos;
    private readonly ILogoImages _images = images;
    private readonly TimeProvider _clock = clock;

    public async Task<ReceiptPreviewDto> Execute(ReceiptPreviewRequest request, CancellationToken ct)
    {
        // The permission check runs before any read, so a caller without settings.manage learns
        // nothing about the stored settings.
        await _permissions.Require(_session.RequireUser(), "settings.manage", _approval.ApprovalToken, ct);
        if (request.Width is not (32 or 42)) throw new DomainException("Choose 42 or 32 columns.");
        // With no stored row, defaults from a fresh BusinessSettings stand in, so a venue that
        // never saved settings can still preview. The lowest Id wins if several rows exist.
        BusinessSettings row = await _db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct) ?? new();
        // Unsaved on-screen values are checked and then laid over the stored ones, so fields the
        // request leaves out keep their saved value.
        SettingValues values = SettingsRegistry.Read(row).With(SettingsView.Check(request.Values));
        // The 32-column slip is laid out for 58 mm paper and the 42-column slip for 80 mm, and the
        // logo is fetched at the width that paper allows.
        int paperWidthMm = request.Width == 32 ? 58 : 80;
        MonoBitmap? logo = PrintSettings.From(values).LogoOnBill ? await _logos.GetLogo(ReceiptBuilder.LogoWidthFor(paperWidthMm), ct) : null;
        // Time is shown in the zone from the merged values, so a zone changed on screen is
        // previewed too.
        DateTimeOffset local = BusinessClock.ToLocal(_clock.GetUtcNow(), BusinessTimeZone.Find(values.String("business.timeZone")));
        (PrintDocument bill, PrintDocument receipt) = Render(values, request.Width, logo, local);
        return new(request.Width, bill.Text, receipt.Text, logo is null ? null : Convert.ToBase64String(_images.ToPng(logo)));
    }

    /// <summary>The pair rendered from one set of values. Pure: no database, no clock read, no logo.</summary>
    public static (PrintDocument Bill, PrintDocument Receipt) Render(SettingValues values, int columns, MonoBitmap? logo, DateTimeOffset at)
    {
        PrintSettings print = PrintSettings.From(values);
        string currency = values.String("business.currency");
        SlipStyle style = new(columns, true, logo, currency, print.PoweredByFooter, print.VatAmounts);
        BusinessInfo info = new(values.String("business.name"), values.String("business.address"), values.String("business.phone"), values.String("business.receiptFooter"));
        IReadOnlyList<SlipLine> lines = Slips.SampleLines(values.Decimal("business.vatRate"));
        // A shown void draws its own slash line and lifts out of the subtotal, or the preview would lie.
        IReadOnlyList<SlipLine> receiptLines = print.ShowVoidsOnReceipt ? [.. lines, new(1, "Guiness", VatRate: values.Decimal("business.vatRate"), UnitPrice: 300, IsVoid: true)] : lines;
        // The total comes from the unvoided lines only, so the sample void never changes what is
        // paid.
        RoundedTotal total = CashRounding.Apply(lines.Sum(l => l.Amount), values.Enum<RoundingRule>("money.rounding"));
        // Tendered is the total rounded up to the next multiple of 500, so the sample change is
        // never negative: a total of 1,230 gives 1,500 tendered and 270 change. A total already on
        // a multiple stays as it is.
        decimal tendered = Math.Ceiling(total.Rounded / 500m) * 500m;
        ReceiptPayment payment = new("Cash", total.Rounded, tendered, tendered - total.Rounded, null, "edna");
        return (Slips.Bill(new(info, 1, 1042, false, Where: "Table 7", Waiter: "edna", Terminal: "Counter A", at, lines), style),
            Slips.Receipt(new(info, 2041, 1042, false, Where: "Table 7", Waiter: "edna", Cashier: "CAROL", Terminal: "Counter A", at, receiptLines, null, total.Difference, [payment], false, PaymentSettings.From(values).RecordBroughtBy), style));
    }
}
