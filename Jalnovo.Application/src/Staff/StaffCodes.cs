/*
 * Holds the code strings staff operations return, plus one message text. The staff screen looks up
 * the constants by name, and the values are the strings that travel over the wire.
 */
namespace Jalnovo.Application.Staff;

/// <summary>Wire codes the staff screen reads by name.</summary>
public static class StaffCodes
{
    public const string NotManageable   = "staff_not_manageable";
    public const string RoleNotAssignable = "role_not_assignable";
    public const string OwnRole         = "own_role";
    public const string SelfDeactivate  = "self_deactivate";
    public const string LastAdmin       = "last_admin";
    public const string NameTaken       = "name_taken";
    public const string NameInvalid     = "name_invalid";
    public const string PasswordRequired = "password_required";
    public const string PasswordTooShort = "password_too_short";
    public const string Stale           = "stale";
    /// <summary>
    /// This is display text for the Stale case, a sentence rather than a snake_case code like the
    /// other members.
    /// </summary>
    public const string StaleMessage    = "This person was changed by someone else. Reload and try again.";
}
