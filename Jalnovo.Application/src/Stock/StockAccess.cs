using Jalnovo.Application.Approvals;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Stock;

/// <summary>Permission and approval checks, shared by every stock flow.</summary>
public sealed class StockAccess(IPermissionService permissions, AdminApprovals approvals)
{
    /// <summary>
    /// Any one of these keys opens the stock area; the order is only the order they are checked in.
    /// </summary>
    public static readonly string[] Keys = ["stock.receive", "stock.waste", "stock.count", "stock.adjust"];

    private readonly IPermissionService _permissions = permissions;
    private readonly AdminApprovals _approvals = approvals;

    /// <summary>Gates the stock area as a whole — any one of its permissions is enough.</summary>
    public async Task RequireAny(SessionUser user, CancellationToken ct)
    {
        foreach (var key in Keys)
        {
            // Any value other than NotAllowed counts.
            if (await _permissions.Check(user, key, ct) != PermissionValue.NotAllowed) return;
        }
        // The refusal always names the first key, whichever ones were checked.
        throw new PermissionDeniedException("stock.receive");
    }

    /// <summary>True when the action runs straight through, without awaiting another head.</summary>
    public Task<bool> PostsNow(SessionUser user, string key, CancellationToken ct) =>
        _approvals.PostsNow(user, key, ct);

    /// <summary>Refuses when the action will sit awaiting approval and the user cannot approve.</summary>
    public Task RequireApprover(SessionUser user, string key, Guid creatorId, CancellationToken ct) =>
        _approvals.RequireApprover(user, key, creatorId, ct);

    public Task<PermissionValue> Check(SessionUser user, string key, CancellationToken ct) =>
        _permissions.Check(user, key, ct);
}
