using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Menu;

/// <summary>The menu's permission gate and the small rules every menu command shares.</summary>
public sealed class MenuAccess(ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, IPosEvents events)
{
    public SessionUser User => session.RequireUser();

    /// <summary>The terminal the change is made from; null on the admin site.</summary>
    public Guid? TerminalId => session.User?.TerminalId ?? session.Terminal?.TerminalId;

    /// <summary>Viewing needs either menu key; the two flags tell the editor which fields it may unlock.</summary>
    public async Task<(bool CanEdit, bool CanEditPrices)> RequireView(CancellationToken ct)
    {
        var user = User;
        var canEdit = await permissions.Check(user, PermissionKeys.MenuEdit, ct) != PermissionValue.NotAllowed;
        var canEditPrices = await permissions.Check(user, PermissionKeys.MenuEditPrices, ct) != PermissionValue.NotAllowed;
        if (!canEdit && !canEditPrices) throw new PermissionDeniedException(PermissionKeys.MenuEdit);
        return (canEdit, canEditPrices);
    }

    public Task<PermissionGrant> RequireEdit(CancellationToken ct) =>
        permissions.Require(User, PermissionKeys.MenuEdit, approval.ApprovalToken, ct);

    public Task<PermissionGrant> RequirePrices(CancellationToken ct) =>
        permissions.Require(User, PermissionKeys.MenuEditPrices, approval.ApprovalToken, ct);

    /// <summary>Tells every screen to reload the menu. Called after the save.</summary>
    public Task Changed(CancellationToken ct) => events.Publish("menu.changed", new { }, ct);

    /// <summary>The trimmed name, or an error naming what it is for.</summary>
    public static string ValidName(string? name, int min, int max, string what)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length < min || trimmed.Length > max)
            throw new DomainException($"The {what} name must be {min} to {max} characters.", "name_invalid");
        return trimmed;
    }

    /// <summary>Refuses a stale row version, and keeps the client's version as the original so a
    /// write in between still fails on save.</summary>
    public static void CheckVersion(VersionedEntity entity, long rowVersion, DbContext db)
    {
        if (entity.RowVersion != rowVersion)
            throw new ConflictException("This was changed by someone else. Reload and try again.", "stale");
        db.Entry(entity).Property(nameof(VersionedEntity.RowVersion)).OriginalValue = rowVersion;
    }

    /// <summary>A rate of its own is 0 to 99.99 percent, in hundredths; null takes the business rate.</summary>
    public static void CheckVat(decimal? rate)
    {
        if (rate is { } r && (r < 0 || r >= 100 || decimal.Round(r, 2) != r))
            throw new DomainException("The VAT rate must be from 0 to 99.99, or empty for the business rate.", "vat_invalid");
    }

    public static async Task Save(IJalnovoDb db, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new ConflictException("This was changed by someone else. Reload and try again.", "stale");
        }
    }
}
