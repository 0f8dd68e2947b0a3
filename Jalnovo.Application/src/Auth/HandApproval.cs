namespace Jalnovo.Application.Auth;

/// <summary>
/// The manager is found by the PIN alone, with no user name.
/// </summary>
public sealed record IssueApprovalRequest(string Pin, string PermissionKey);

/// <summary>A manager's sign-off on one permission, handed back to the terminal.</summary>
public sealed record ApprovalIssued(
    string ApprovalToken, Guid ApprovedByUserId, string ApprovedByName, DateTimeOffset ExpiresAt);
