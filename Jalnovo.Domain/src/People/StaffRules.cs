namespace Jalnovo.Domain.People;

/// <summary>
/// The hierarchy in one place: who may manage whom, and who may assign whom. It's a rule the
/// staff service enforces and the API surfaces as a readable 403.
/// </summary>
public static class StaffRules
{
    /// <summary>
    /// A tier from a role's system key. Staff-designed roles (null key) get Manager or Staff by
    /// their permission set — a role that can manage staff is a manager.
    /// </summary>
    public static StaffTier TierOf(string? systemKey, bool hasStaffManage) => systemKey switch
    {
        "admin" => StaffTier.Admin,
        "supervisor" => StaffTier.Manager,
        "waiter" or "cashier" => StaffTier.Staff,
        _ => hasStaffManage ? StaffTier.Manager : StaffTier.Staff,
    };

    /// <summary>Admin manages anyone; a manager manages Staff only.</summary>
    public static bool CanManage(StaffTier actor, StaffTier target) =>
        actor == StaffTier.Admin || (actor == StaffTier.Manager && target == StaffTier.Staff);

    /// <summary>You may assign only a role whose tier you may manage.</summary>
    public static bool CanAssign(StaffTier actor, StaffTier role) => CanManage(actor, role);
}
