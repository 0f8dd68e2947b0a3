using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Approvals;

/// <summary>Who is allowed to <b>approve</b> a thing — which decides whether it posts
/// now, and that is all this answers. Whether a person may start one at all is the
/// caller's question, asked with <see cref="Check"/>, and the answer to it is whether
/// the document posts or waits.</summary>
public sealed class AdminApprovals(IPermissionService permissions)
{
    /// <summary>Error code for trying to approve one's own document.</summary>
    public const string OwnDocument = "own_document";

    /// <summary>Error code for a document that is no longer waiting for approval.</summary>
    public const string NotPending = "not_pending";

    /// <summary>Whether what this person does takes effect now rather than waiting for
    /// someone else. Throws when they may not do it at all.</summary>
    public async Task<bool> PostsNow(SessionUser user, string key, CancellationToken ct)
    {
        // Only Allowed and NeedsApproval let the action proceed. Every other value is refused below.
        var permission = await permissions.Check(user, key, ct);
        // NeedsApproval returns false: the document is allowed but waits for an approver.
        if (permission is PermissionValue.Allowed or PermissionValue.NeedsApproval) return permission == PermissionValue.Allowed;

        throw new PermissionDeniedException(key);
    }

    /// <summary>Throws unless this person holds the permission outright and is not the one
    /// who created the document.</summary>
    public async Task RequireApprover(SessionUser user, string key, Guid creatorId, CancellationToken ct)
    {
        // NeedsApproval is not enough to approve. Only Allowed is, so an approval never itself needs
        // approval.
        if (await permissions.Check(user, key, ct) != PermissionValue.Allowed) throw new PermissionDeniedException(key);

        // The permission is checked before ownership, so someone lacking the right gets a
        // permission error even on their own document.
        if (user.UserId == creatorId)
            throw new Common.ForbiddenException("You can't approve your own. Ask someone else who is allowed.", OwnDocument);
    }

    /// <summary>This person's value for a permission key — which UI wants to know, because a
    /// control says "approval needed" up front when someone will have to stop and ask
    /// rather than finding out after filling the form in.</summary>
    public Task<PermissionValue> Check(SessionUser user, string key, CancellationToken ct) =>
        permissions.Check(user, key, ct);
}
