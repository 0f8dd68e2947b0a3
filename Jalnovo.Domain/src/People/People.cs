using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>How a tier is shown in the People UI. The enum stays; the words change.</summary>
public enum StaffTier { Staff, Manager, Admin }

/// <summary>
/// Stored role strings; changing a value breaks existing assignments.
/// </summary>
public static class RoleKeys
{
    public const string Waiter = "waiter";
    public const string Cashier = "cashier";
    public const string Supervisor = "supervisor";
    public const string Admin = "admin";
}

/// <summary>Why a session ended — recorded on <c>login_sessions.ended_reason</c>.</summary>
public static class SessionEndReasons
{
    /// <summary>
    /// Persisted as text, so these values must stay stable.
    /// </summary>
    public const string Logout = "logout";
    public const string Idle = "idle";
    public const string Expired = "expired";
    public const string Replaced = "replaced";
    public const string PinReset = "pin_reset";
    public const string Deactivated = "deactivated";
    public const string Revoked = "revoked";
    public const string DayClosed = "day_closed";
}

/// <summary>Closed capability set (§21). Not a general claims matrix.</summary>
public enum PermissionValue { NotAllowed = 0, NeedsApproval = 1, Allowed = 2 }
