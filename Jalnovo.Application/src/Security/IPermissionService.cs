using Jalnovo.Domain.People;

namespace Jalnovo.Application.Security;

/// <summary>What a role may do, and the one-time approvals that stand in for a permission the role lacks.</summary>
public interface IPermissionService
{
    Task<PermissionValue> Check(SessionUser user, string permissionKey, CancellationToken ct = default);
    Task<PermissionGrant> Require(SessionUser user, string permissionKey, string? approvalToken = null, CancellationToken ct = default);
    Task<Guid> RequireSignOff(string permissionKey, string? approvalToken, Guid notUserId, CancellationToken ct = default);
}

/// <summary>The supervisor's approval token sent with the current request, if any.</summary>
public interface IApprovalTokenSource
{
    string? ApprovalToken { get; }
}
