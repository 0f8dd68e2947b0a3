/*
 * Decides whether a session user may perform an action named by a permission key, using the value
 * stored for their role and, when that value calls for approval, a one-time supervisor grant
 * looked up by the hash of a token. PermissionCatalog lists the keys and marks which can be
 * approved. CheckRole reads the role's row and turns both a missing row and an Approval row on a
 * non-approvable key into NotAllowed. Require and RequireSignOff then follow the same order: hash
 * the token, load the grant, check it is usable, refuse self-approval, re-check the approver, and
 * mark the grant used with one conditional update.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Security;

/// <summary>The result of Require: who approved the action, if anyone did.</summary>
public sealed record PermissionGrant(string PermissionKey, Guid? ApprovedByUserId)
{
    /// <summary>True when a supervisor's one-off token was spent on this action.</summary>
    public bool WasApproved => ApprovedByUserId is not null;
}

/// <summary>The permission catalog: which keys exist and which can be approved one action at a time.</summary>
public sealed record PermissionInfo(string Key, string Section, string Label, string Help, bool Approvable);

/// <summary>
/// The Approvable flag on each entry drives NotApprovable and IsApprovable; the help text is for
/// display only.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// This text is appended to several help strings; the Approvable flags, not this text, decide
    /// behaviour.
    /// </summary>
    private const string NeedsApprovalHelp = "Needs approval: supervisor PIN or request.";

    /// <summary>Section order is the list order below.</summary>
    public static readonly IReadOnlyList<PermissionInfo> All = new[]
    {
        new PermissionInfo("order.add",            "Orders", "Add and send orders",       "Add items to a ticket and send them to the bar.",                     Approvable: true),
        new PermissionInfo("order.cancel_unprinted","Orders", "Cancel unprinted items",     "Take an item off before it is printed.",                            Approvable: true),
        new PermissionInfo("order.void",           "Orders", "Void a printed item",        "Take off an item already sent. " + NeedsApprovalHelp,             Approvable: true),
        new PermissionInfo("order.gift",           "Orders", "Gift an item",               "Give an item free; it still counts as sold. " + NeedsApprovalHelp, Approvable: true),
        new PermissionInfo("order.discount",       "Orders", "Discount a ticket",          "A percentage or an amount off the bill. " + NeedsApprovalHelp,    Approvable: true),
        new PermissionInfo("order.change_price",   "Orders", "Change a price on a ticket", "For one ticket only; the menu price stays. " + NeedsApprovalHelp, Approvable: true),
        new PermissionInfo("ticket.print",         "Tickets", "Print bills and send orders","The Print button, or Send and Print bill.",                   Approvable: true),
        new PermissionInfo("ticket.reprint",       "Tickets", "Reprint the bill",          "Prints the bill again, marked REPRINT. " + NeedsApprovalHelp,     Approvable: true),
        new PermissionInfo("ticket.move",          "Tickets", "Move a ticket",             "To another table.",                                                Approvable: true),
        new PermissionInfo("ticket.merge",         "Tickets", "Merge tickets",             "Puts two tickets together on one table.",                          Approvable: true),
        new PermissionInfo("ticket.settle",        "Tickets", "Settle and take payment",   "Only cashiers settle; it can't be approved for someone else.",    Approvable: false),
        new PermissionInfo("ticket.others",        "Tickets", "Work on other waiters' tickets",
            "Add to, print, void or settle a ticket another waiter opened, and start a ticket on their table. " +
            "Without it, others' tickets open read-only.",                                                                       Approvable: false),
        new PermissionInfo("menu.edit",            "Menu",    "Edit the menu",            "Items, categories, options and price lists on the admin site.",      Approvable: false),
        new PermissionInfo("menu.edit_prices",     "Menu",    "Edit menu prices",         "Change prices on the admin site.",                                 Approvable: false),
        new PermissionInfo("stock.receive",        "Stock",   "Receive deliveries",       "Record what a supplier brought.",                                  Approvable: true),
        new PermissionInfo("stock.waste",          "Stock",   "Record waste",             "Spilled, broken or spoiled stock.",                                Approvable: true),
        new PermissionInfo("stock.count",          "Stock",   "Stock counts",             "Count stock and see the variance. " + NeedsApprovalHelp,          Approvable: true),
        new PermissionInfo("stock.adjust",         "Stock",   "Stock adjustments",        "Correct a stock level by hand. " + NeedsApprovalHelp,              Approvable: true),
        new PermissionInfo("cash.expense",         "Money",   "Expenses",                 "Pay out from the drawer for supplies, transport and the like. " + NeedsApprovalHelp, Approvable: true),
        new PermissionInfo("cash.book",            "Money",   "Cash book",                "The cash book and the daily summary on the admin site.",            Approvable: true),
        new PermissionInfo("reports.own",          "Reports", "Own sales",                "My sales on the terminal.",                                        Approvable: false),
        new PermissionInfo("reports.all",          "Reports", "All reports",              "Everyone's sales and every report.",                               Approvable: false),
        new PermissionInfo("day.open_close",       "Day",     "Open and close the day",   "Also signs off cashiers' cash-ups.",                               Approvable: false),
        new PermissionInfo("staff.manage",         "Admin",   "Staff and PINs",           "Add staff, set PINs, deactivate.",                                 Approvable: false),
        new PermissionInfo("permissions.manage",   "Admin",   "Permissions",              "This screen.",                                                     Approvable: false),
        new PermissionInfo("devices.manage",       "Admin",   "Terminals and printers",   "Pair terminals, set up printers.",                                 Approvable: false),
        new PermissionInfo("settings.manage",      "Admin",   "Settings",                 "Business details and rules.",                                      Approvable: false),
        new PermissionInfo("erp.manage",           "Admin",   "ERPNext sync",             "The connection to ERPNext.",                                       Approvable: false),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so adding an entry with a key already in All makes
    /// this type fail on first use.
    /// </summary>
    private static readonly Dictionary<string, PermissionInfo> ByKey = All.ToDictionary(p => p.Key);
    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "Order.add" returns null.
    /// </summary>
    public static PermissionInfo? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>Money and people-accountability actions the house always does personally — no supervisor override.</summary>
    public static readonly IReadOnlySet<string> NotApprovable = All.Where(p => !p.Approvable).Select(p => p.Key).ToHashSet();

    /// <summary>Admin can never lock themselves out of the permissions screen.</summary>
    public static bool IsLocked(string roleSystemKey, string key) => roleSystemKey == "admin" && key == "permissions.manage";
    /// <summary>
    /// This only checks that the key is absent from NotApprovable, so an unknown key such as "nope"
    /// also returns true.
    /// </summary>
    public static bool IsApprovable(string key) => !NotApprovable.Contains(key);
}

/// <summary>
/// Raised by Require when the role's value is NotAllowed; a token cannot change that outcome.
/// </summary>
public class PermissionDeniedException(string permissionKey) : Exception($"Missing permission '{permissionKey}'.")
{
    public string PermissionKey { get; } = permissionKey;
}

/// <summary>
/// When detail is given it replaces the default message, so callers can show why a supplied token
/// was refused.
/// </summary>
public class ApprovalRequiredException(string permissionKey, string? detail = null) : Exception(detail ?? $"Approval required for '{permissionKey}'.")
{
    public string PermissionKey { get; } = permissionKey;
}

/// <summary>
/// The clock supplies the time used both to judge a grant's usability and to stamp UsedAt.
/// </summary>
public sealed class PermissionService(Abstractions.IJalnovoDb db, TimeProvider clock) : IPermissionService
{
    /// <summary>
    /// Reports only the role's value after CheckRole's mapping; it never looks at or spends a
    /// token.
    /// </summary>
    public async Task<Domain.People.PermissionValue> Check(SessionUser user, string permissionKey, CancellationToken ct = default)
        => await CheckRole(user.RoleId, permissionKey, ct);

    public async Task<PermissionGrant> Require(SessionUser user, string permissionKey, string? approvalToken = null, CancellationToken ct = default)
    {
        // Throws ArgumentException for an unknown key before any token is examined.
        var roleValue = await CheckRole(user.RoleId, permissionKey, ct);
        // Any token passed in stays unspent here, and the returned grant has WasApproved false.
        if (roleValue == Domain.People.PermissionValue.Allowed) return new(permissionKey, null);
        if (roleValue == Domain.People.PermissionValue.NotAllowed) throw new PermissionDeniedException(permissionKey);
        // Without a token the exception carries the default message, which tells the caller to
        // obtain an approval.
        if (string.IsNullOrWhiteSpace(approvalToken)) throw new ApprovalRequiredException(permissionKey);

        // One timestamp is used so that the usability check and the recorded UsedAt agree.
        var now = clock.GetUtcNow();
        // Only the hash is stored, so the lookup compares hex SHA-256 strings and not the token
        // itself.
        string hash = SecureTokens.Hash(approvalToken);
        // The grant is read untracked; spending it later goes through ExecuteUpdate and not
        // through change tracking.
        var grant = await db.ApprovalGrants.AsNoTracking().FirstOrDefaultAsync(g => g.TokenHash == hash, ct);
        // A null grant covers unknown tokens; IsUsable judges the grant against this key and time.
        // Both cases share one message.
        if (grant is null || !grant.IsUsable(permissionKey, now))
            throw new ApprovalRequiredException(permissionKey, "The approval has expired or was already used. Ask again.");
        // Compares the approver with the acting user, so a user whose own role needs approval
        // cannot approve their own action.
        if (grant.ApprovedByUserId == user.UserId)
            throw new ApprovalRequiredException(permissionKey, "You can't approve your own action. Ask a supervisor.");

        // Re-check that the approver is still active and still allowed to do this.
        var approver = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == grant.ApprovedByUserId, ct);
        // The approver's role must give Allowed outright; an approver whose role also needs
        // approval is refused, so approvals cannot chain.
        if (approver is null || !approver.Active || await CheckRole(approver.RoleId, permissionKey, ct) != Domain.People.PermissionValue.Allowed)
            throw new ApprovalRequiredException(permissionKey, "The person who approved this can no longer approve it.");

        // One statement spends it — if two terminals race on the same token, only one UPDATE matches UsedAt == null.
        int spent = await db.ApprovalGrants
            .Where(g => g.Id == grant.Id && g.UsedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(g => g.UsedAt, now)
                .SetProperty(g => g.UsedByUserId, user.UserId), ct);
        // A result of 0 means another request spent the token after it was read above.
        if (spent != 1) throw new ApprovalRequiredException(permissionKey, "The approval has expired or was already used. Ask again.");

        // Carries the approver's id so WasApproved is true and callers can record who approved.
        return new(permissionKey, grant.ApprovedByUserId);
    }

    /// <summary>Spend a supervisor sign-off. The token is the same kind of one-time grant every other approval uses; the approver must be allowed permissionKey, and can't be notUserId.</summary>
    public async Task<Guid> RequireSignOff(string permissionKey, string? approvalToken, Guid notUserId, CancellationToken ct = default)
    {
        // Unlike Require, the acting user's own role is not checked; only the token and its
        // approver matter.
        if (string.IsNullOrWhiteSpace(approvalToken)) throw new ApprovalRequiredException(permissionKey);

        // The same single timestamp serves both the usability check and UsedAt, as in Require.
        var now = clock.GetUtcNow();
        // Sign-off tokens are hashed and stored the same way as approval tokens.
        string hash = SecureTokens.Hash(approvalToken);
        // Read untracked; the spend below is a separate conditional update.
        var grant = await db.ApprovalGrants.AsNoTracking().FirstOrDefaultAsync(g => g.TokenHash == hash, ct);
        // Same usability test as Require; only the message wording differs.
        if (grant is null || !grant.IsUsable(permissionKey, now))
            throw new ApprovalRequiredException(permissionKey, "The sign-off has expired or was already used. Ask again.");
        // notUserId is the person whose work is being signed off. Here it is refused as approver,
        // and below it is recorded as UsedByUserId.
        if (grant.ApprovedByUserId == notUserId)
            throw new ApprovalRequiredException(permissionKey, "You can't sign off your own shift. Ask a supervisor.");

        // The approver is reloaded so that a later deactivation or role change takes effect.
        var approver = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == grant.ApprovedByUserId, ct);
        // As in Require, the approver must hold Allowed for permissionKey; NeedsApproval is not
        // enough.
        if (approver is null || !approver.Active || await CheckRole(approver.RoleId, permissionKey, ct) != Domain.People.PermissionValue.Allowed)
            throw new ApprovalRequiredException(permissionKey, "The person who signed off can no longer do so.");

        // Race guard, same as Require.
        int spent = await db.ApprovalGrants
            .Where(g => g.Id == grant.Id && g.UsedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(g => g.UsedAt, now)
                .SetProperty(g => g.UsedByUserId, notUserId), ct);
        // A result of 0 means a concurrent request spent the grant first.
        if (spent != 1) throw new ApprovalRequiredException(permissionKey, "The sign-off has expired or was already used. Ask again.");

        // The caller gets the approver's id to store as the person who signed off.
        return grant.ApprovedByUserId;
    }

    /// <summary>Money and people-accountability actions the house always does personally — Check reports an Approval row on these as denied.</summary>
    public static IReadOnlySet<string> NotApprovable => PermissionCatalog.NotApprovable;

    /// <summary>
    /// Throws for unknown keys. Otherwise it returns the stored value, with NotAllowed for a
    /// missing row and for an Approval row on a non-approvable key.
    /// </summary>
    private async Task<Domain.People.PermissionValue> CheckRole(Guid roleId, string permissionKey, CancellationToken ct)
    {
        // The key must be known to PermissionKeys; an unknown key is treated as a caller error,
        // not as a denial.
        if (!Domain.People.PermissionKeys.IsKnown(permissionKey))
            throw new ArgumentException($"Unknown permission key '{permissionKey}'.", nameof(permissionKey));
        // The cast to nullable lets a missing row come back as null instead of the enum's default
        // member, which could otherwise look like a real value.
        var value = await db.RolePermissions.AsNoTracking()
            .Where(p => p.RoleId == roleId && p.PermissionKey == permissionKey)
            .Select(p => (Domain.People.PermissionValue?)p.Value)
            .FirstOrDefaultAsync(ct);
        // An Approval row on a key that can't be approved counts as denied.
        if (value == Domain.People.PermissionValue.NeedsApproval && NotApprovable.Contains(permissionKey))
            return Domain.People.PermissionValue.NotAllowed;
        // Example: a role with no row for "menu.edit" gets NotAllowed, and a NeedsApproval row for
        // "ticket.settle" gets NotAllowed through the check above.
        return value ?? Domain.People.PermissionValue.NotAllowed;
    }
}
