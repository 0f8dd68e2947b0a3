using Jalnovo.Application.Security;

namespace Jalnovo.Application.Money;

/// <summary>The Money module's two permission gates, each checking
/// <c>IPermissionService.Check != PermissionValue.NotAllowed</c> for its code.</summary>
public sealed class MoneyAccess(IPermissionService permissions)
{
    /// <summary>View gate: passes on either <c>cash.book</c> or
    /// <c>reports.all</c>.</summary>
    public async Task RequireView(SessionUser user, CancellationToken ct)
    {
        // cash.book is checked first, so a cash-book user never triggers the reports.all lookup.
        if (await permissions.Check(user, "cash.book", ct) != Domain.People.PermissionValue.NotAllowed) return;
        if (await permissions.Check(user, "reports.all", ct) != Domain.People.PermissionValue.NotAllowed) return;
        // Denial always names cash.book, even when reports.all was also checked and missing.
        throw new PermissionDeniedException("cash.book");
    }

    /// <summary>The <c>cash.book</c>-specific gate.</summary>
    public async Task RequireCashBook(SessionUser user, CancellationToken ct)
    {
        // Any value other than NotAllowed passes. There is no reports.all fallback here, unlike
        // RequireView.
        if (await permissions.Check(user, "cash.book", ct) == Domain.People.PermissionValue.NotAllowed)
            throw new PermissionDeniedException("cash.book");
    }
}
