using Jalnovo.Domain.People;

namespace Jalnovo.Infrastructure.Seeding;

/// <summary>
/// The default grid each job title starts with. Screens ask "may I do X?" for an exact key,
/// so these rows must keep covering every key the screens ask about.
/// </summary>
public static class DefaultPermissions
{
    /// <summary>The four roles this codebase checks for by name.</summary>
    public const string Waiter = "Waiter", Cashier = "Cashier",
        Supervisor = "Supervisor", Admin = "Admin";

    /// <summary>The value <paramref name="role"/> starts with on <paramref name="key"/> — or
    /// <see cref="PermissionValue.NotAllowed"/> if the table has no row for that pair.</summary>
    public static PermissionValue For(string role, string key)
    {
        // The first row listing the key wins, so a key repeated in a later row is silently
        // ignored.
        foreach (var (keys, waiter, cashier, supervisor, admin) in Rows)
        {
            if (!keys.Contains(key)) continue;
            // Role names match case-sensitively; "waiter" or any unknown title falls through to
            // No.
            return role switch
            {
                Waiter => waiter,
                Cashier => cashier,
                Supervisor => supervisor,
                Admin => admin,
                _ => PermissionValue.NotAllowed,
            };
        }
        // An unlisted key is denied for every role, so a new screen key stays closed until a row
        // is added here.
        return PermissionValue.NotAllowed;
    }

    /// <summary>Every key mentioned below, flattened. Duplicates are allowed; callers that
    /// need each key once must <c>Distinct()</c> the result.</summary>
    public static IEnumerable<string> CoveredKeys => Rows.SelectMany(r => r.Keys);

    /// <summary>The default job titles, in display order.</summary>
    public static readonly IReadOnlyList<(string, string, bool)> Roles =
    [
        ("Waiter", "waiter", false),
        ("Cashier", "cashier", false),
        ("Supervisor", "supervisor", true),
        ("Admin", "admin", true),
    ];

    /// <summary>(keys covered · Waiter · Cashier · Supervisor · Admin) — keep in order.</summary>
    private static readonly (string[] Keys, PermissionValue Waiter,
        PermissionValue Cashier, PermissionValue Supervisor, PermissionValue Admin)[] Rows =
    [
        (["order.add", "order.cancel_unprinted", "ticket.print", "ticket.move", "ticket.merge",
            "reports.own"],
            PermissionValue.Allowed, PermissionValue.Allowed, PermissionValue.Allowed, PermissionValue.Allowed),
        (["order.void"],
            PermissionValue.NeedsApproval, PermissionValue.NeedsApproval, PermissionValue.Allowed, PermissionValue.Allowed),
        (["order.gift", "order.discount"],
            PermissionValue.NotAllowed, PermissionValue.NeedsApproval, PermissionValue.Allowed, PermissionValue.Allowed),
        (["ticket.reprint"],
            PermissionValue.NeedsApproval, PermissionValue.Allowed, PermissionValue.Allowed, PermissionValue.Allowed),
        (["order.change_price", "stock.adjust"],
            PermissionValue.NotAllowed, PermissionValue.NotAllowed, PermissionValue.NeedsApproval, PermissionValue.Allowed),
        (["ticket.settle", "ticket.others"],
            PermissionValue.NotAllowed, PermissionValue.Allowed, PermissionValue.Allowed, PermissionValue.Allowed),
        (["cash.expense"],
            PermissionValue.NotAllowed, PermissionValue.NeedsApproval, PermissionValue.Allowed, PermissionValue.Allowed),
        (["stock.receive", "stock.waste", "stock.count", "reports.all", "day.open_close",
            "staff.manage"],
            PermissionValue.NotAllowed, PermissionValue.NotAllowed, PermissionValue.Allowed, PermissionValue.Allowed),
        (["cash.book"],
            PermissionValue.NotAllowed, PermissionValue.NotAllowed, PermissionValue.NeedsApproval, PermissionValue.Allowed),
        (["menu.edit", "menu.edit_prices", "permissions.manage", "devices.manage",
            "settings.manage", "erp.manage"],
            PermissionValue.NotAllowed, PermissionValue.NotAllowed, PermissionValue.NotAllowed, PermissionValue.Allowed),
    ];
}

/// <summary>A seeded user: its display name, its job title and its pin.</summary>
public sealed record SeededUser(string Name, string Role, string Pin);
