using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tables;

/// <summary>Settings &gt; Tables: the floor plan an owner lays out once. Tables live in areas (the
/// Bar, the Garden, Rooftop), and an open ticket is tied to a table.</summary>
public sealed class TableAdmin(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IApprovalTokenSource approval)
{
    /// <summary>Most tables you can lay down in one go.</summary>
    public const int MaxQuickAdd = 200;

    /// <summary>Creating and editing tables and areas both go through this one permission check.</summary>
    public Task<PermissionGrant> Require(CancellationToken ct) =>
        permissions.Require(session.RequireUser(), "settings.manage", approval.ApprovalToken, ct);

    /// <summary>Trims a table or area name. Runs of spaces collapse to one.</summary>
    public static string CleanName(string name, int max, string what)
    {
        // Splitting on single spaces only, so tabs and newlines stay inside the name. A null name
        // becomes empty and fails the length check below, as does one made only of spaces: "
        // Rooftop   Bar " becomes "Rooftop Bar".
        var cleaned = string.Join(' ', (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length is 0 || cleaned.Length > max)
            throw new DomainException($"The {what} name must be 1 to {max} characters.");
        return cleaned;
    }

    /// <summary>Per table id, the numbers of its open tickets, in ascending order.</summary>
    public async Task<Dictionary<Guid, List<long>>> OpenTickets(IReadOnlyCollection<Guid> tableIds, CancellationToken ct)
    {
        // Only open tickets that have a table are read. Tables with none get no key at all, so
        // callers test with ContainsKey or fall back to an empty list.
        var rows = await db.Tickets.AsNoTracking()
            .Where(k => k.TableId != null && tableIds.Contains(k.TableId.Value) && k.Status == TicketStatus.Open)
            .Select(k => new { TableId = k.TableId!.Value, k.Number })
            .ToListAsync(ct);

        // Grouping and sorting happen in memory after the query, so each list comes back ascending
        // whatever order the rows arrived in.
        return rows.GroupBy(k => k.TableId)
            .ToDictionary(g => g.Key, g => g.Select(k => k.Number).Order().ToList());
    }

    /// <summary>Refuses when any of the given tables still has an open ticket, naming each table and its tickets.</summary>
    public async Task EnsureNoOpenTickets(IReadOnlyCollection<DiningTable> tables, CancellationToken ct)
    {
        // A single query covers all the given tables, not one query per table.
        var open = await OpenTickets(tables.Select(t => t.Id).ToList(), ct);
        var busy = tables.Where(t => open.ContainsKey(t.Id)).ToList();
        if (busy.Count == 0) return;

        // Each busy table is shown as its name followed by its ticket numbers, for example "T4
        // (#12, #15)"; tables are separated by "; ".
        var listed = busy.Select(t => t.Name + " (" + string.Join(", ", open[t.Id].Select(n => $"#{n}")) + ")");
        throw new DomainException(
            "These tables have open tickets: " + string.Join("; ", listed) + ". Settle, move or merge them first.",
            "table_in_use");
    }
}
