using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Settings;

// A sample of the configured logo at the width of the chosen receipt paper, as PNG bytes.
// Null when the business has no logo.
public sealed class LogoPrintPreview
{
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly ILogoProvider _logos;
    private readonly ILogoImages _images;

    public LogoPrintPreview(ICurrentSession session, IPermissionService permissions,
                            IApprovalTokenSource approval, ILogoProvider logos, ILogoImages images)
    {
        _session = session;
        _permissions = permissions;
        _approval = approval;
        _logos = logos;
        _images = images;
    }

    public async Task<byte[]?> Execute(int paperWidthMm, CancellationToken ct)
    {
        // Previewing needs the same settings.manage right as changing the logo.
        await _permissions.Require(_session.RequireUser(), "settings.manage", _approval.ApprovalToken, ct);
        // The paper width in millimetres is turned into the receipt's logo width, so the preview
        // matches printed output.
        MonoBitmap? logo = await _logos.GetLogo(ReceiptBuilder.LogoWidthFor(paperWidthMm), ct);
        return logo is null ? null : _images.ToPng(logo);
    }
}
