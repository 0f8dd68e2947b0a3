using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

/// <summary>
/// The aggregate queries behind the Staff Manager: each user's latest login plus the terminals they used
/// within the usage window, so the admin's "is anyone actually using this / where do they log in from"
/// answer comes from a query, not a guess.
/// </summary>
public static class StaffQueries
{
    /// <summary>How far back "Usage" counts — "this week".</summary>
    public static readonly TimeSpan UsageWindow = TimeSpan.FromDays(7);

    public static async Task<IReadOnlyList<StaffMemberDto>> Rows(IJalnovoDb db, IReadOnlyCollection<User> users, DateTimeOffset now, CancellationToken ct)
    {
        var ids = users.Select(u => u.Id).ToList();
        var since = now - UsageWindow;
        // Every terminal is loaded once, so both lookups below can name terminals without a
        // per-row query.
        var terminalNames = await db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        // Only PIN logins that carry a terminal count as usage, so admin-site logins never appear
        // in the seen-at list; Distinct keeps one pair per user and terminal.
        var usage = await db.AuditEntries.AsNoTracking()
            .Where(a => a.Action == "auth.pin_login" && a.At >= since && a.UserId != null && ids.Contains(a.UserId.Value) && a.TerminalId != null)
            .Select(a => new { UserId = a.UserId!.Value, TerminalId = a.TerminalId!.Value })
            .Distinct()
            .ToListAsync(ct);

        var rows = new List<StaffMemberDto>();
        foreach (var u in users)
        {
            // This runs one query per user, so the cost grows with the size of the list.
            var last = await db.AuditEntries.AsNoTracking()
                .Where(a => a.UserId == u.Id && (a.Action == "auth.pin_login" || a.Action == "auth.admin_login"))
                .OrderByDescending(a => a.At)
                .Select(a => new { a.At, a.TerminalId, a.Action })
                .FirstOrDefaultAsync(ct);
            LastLoginDto? lastDto = null;
            if (last is not null)
            {
                // A login with a terminal id shows that terminal's name, or null if the terminal
                // is gone; a terminal-less admin login shows "Admin site", and a terminal-less PIN
                // login shows nothing.
                var name = last.TerminalId is { } tid ? terminalNames.GetValueOrDefault(tid) : last.Action == "auth.admin_login" ? "Admin site" : null;
                lastDto = new LastLoginDto(last.At, name);
            }
            // Terminals missing from the lookup show as "?", and several missing ones collapse to
            // a single "?" after Distinct.
            var terminalsUsed = usage.Where(x => x.UserId == u.Id).Select(x => terminalNames.GetValueOrDefault(x.TerminalId, "?")).Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList();
            rows.Add(new StaffMemberDto(u.Id, u.Name, u.RoleId, u.Role?.Name ?? "", u.Active, u.MustChangePin, u.UserName, u.PasswordHash is not null, lastDto, terminalsUsed, u.RowVersion));
        }
        return rows;
    }
}
