using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>
/// Issue a single-use token that lets the next action through once.
/// This is how an ordinary account does something that needs a
/// supervisor.
///
/// The person is checked by PIN, the way every approval here works.
/// Their own session, and their own permissions, are not consulted:
/// that is the point of the mechanism. One person signs in, a
/// supervisor approves, that person acts now. A supervisor signing in
/// as the actor would be a shortcut around the idea, not a use of it.
///
/// The same person must not approve their own request. The PIN log
/// notices every use, but only after the fact. This stops the obvious
/// version of it before it happens, using a supervisor's PIN to stand
/// over their own shoulder.
/// </summary>
public sealed class IssueApproval(
    IJalnovoDb db,
    ICurrentSession session,
    PinAuthenticator pins,
    IPermissionService permissions,
    IAuditLog audit,
    TimeProvider clock)
{
    public async Task<ApprovalIssued> Execute(IssueApprovalRequest request, CancellationToken ct)
    {
        // Approval is tied to the terminal, not to any signed-in user. A terminal with nobody
        // signed in can still issue one.
        var terminal = session.RequireTerminal();

        // A missing key is checked as an empty string, which counts as unknown. The PIN is never
        // tried for a permission that does not exist.
        if (!PermissionKeys.IsKnown(request.PermissionKey ?? ""))
        {
            throw new DomainException("Unknown permission.");
        }

        // This throws on a wrong or locked PIN, so everything below runs only for a verified
        // approver. A failed attempt here counts towards the terminal lockout.
        var approver = await pins.Authenticate(terminal.TerminalId, request.Pin ?? "", ct);

        // The self-approval check runs only when a user is signed in. Without a session user there
        // is nobody to compare against.
        if (session.User is { } asked && asked.UserId == approver.Id)
        {
            throw new ForbiddenException(
                "You can't approve your own request. Ask a supervisor for their PIN.",
                code: "own_request");
        }

        // Holding the permission is needed as well as getting the
        // PIN right. Being trusted with the PIN is not the same
        // thing as being allowed to act.
        var who = new SessionUser(approver.Id, approver.Name, approver.RoleId,
            approver.Role.Name, terminal.TerminalId, terminal.Name, null);

        // The approver is checked as if signed in at this terminal, whatever role the person
        // asking holds.
        if (await permissions.Check(who, request.PermissionKey, ct) != PermissionValue.Allowed)
        {
            throw new PermissionDeniedException(request.PermissionKey);
        }

        var now = clock.GetUtcNow();
        // Only the hash is stored. The plain token leaves this method once, in the result, and
        // cannot be recovered from the database.
        var token = SecureTokens.New(32);

        var grant = new ApprovalGrant
        {
            TokenHash = SecureTokens.Hash(token),
            PermissionKey = request.PermissionKey,
            ApprovedByUserId = approver.Id,
            TerminalId = terminal.TerminalId,
            CreatedAt = now,
            ExpiresAt = now + ApprovalGrant.Lifetime,
        };

        db.ApprovalGrants.Add(grant);

        // The audit record names both sides: the approver as UserId, and the asker (or null) in
        // New.
        audit.Write(new AuditRecord("auth.approval_issued")
        {
            EntityType = "ApprovalGrant",
            EntityId = grant.Id.ToString(),
            NewValue = new { grant.PermissionKey, asker = session.User?.UserId },
            UserId = approver.Id,
            TerminalId = terminal.TerminalId,
        });

        // The grant and its audit record go out in the same save.
        await db.SaveChangesAsync(ct);

        return new ApprovalIssued(token, approver.Id, approver.Name, grant.ExpiresAt);
    }
}
