/*
 * Builds the audit log report from audit entries within the context period, read in time order
 * without change tracking. Optional filters on user, action prefix, entity type and free-text
 * search narrow the entries. Each entry becomes one row with user, terminal and approver names
 * looked up through the context, plus the raw before/after JSON. It fetches one entry beyond the
 * cap to detect truncation, and hands the shared result builder a notice when that happens.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Domain.Audit;

namespace Jalnovo.Application.Reports;

/// <summary>Has every audited change in the period, with before/after values. Needs the permission-management right; the user/action/entity/search filters narrow it.</summary>
public sealed class AuditReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new(
        "audit", "Audit log", "permissions.manage",
        ["user", "action", "entity", "search"],
        UsesPeriod: true);

    /// <summary>
    /// Run fetches MaxRows + 1 entries so that an overflow can be detected without a separate count
    /// query.
    /// </summary>
    public const int MaxRows = 5000;

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var q = c.Db.AuditEntries.AsNoTracking()
            .Where(a => a.At >= c.Period.Start && a.At <= c.Period.End);
        // Each filter is applied only when set, and the filters combine with AND, so with no
        // filters the whole period is returned.
        if (f.UserId is { } user) q = q.Where(a => a.UserId == user);
        // Actions match by prefix, while entity types must match exactly; both filter values are
        // trimmed first.
        if (!string.IsNullOrWhiteSpace(f.Action)) q = q.Where(a => a.Action.StartsWith(f.Action!.Trim()));
        if (!string.IsNullOrWhiteSpace(f.Entity)) q = q.Where(a => a.EntityType == f.Entity!.Trim());
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var s = f.Search!.Trim();
            q = q.Where(a => a.Action.Contains(s) || (a.EntityId != null && a.EntityId.Contains(s))
                          || (a.OldValueJson != null && a.OldValueJson.Contains(s))
                          || (a.NewValueJson != null && a.NewValueJson.Contains(s)));
        }

        var data = await q.OrderBy(a => a.At).Take(MaxRows + 1)
            .Select(a => new { a.At, a.UserId, a.TerminalId, a.Action, a.EntityType, a.EntityId, a.OldValueJson, a.NewValueJson, a.ApprovedByUserId, a.Actor })
            .ToListAsync(ct);
        // For example, 5001 fetched entries give truncated = true, and only 5000 rows are built.
        var truncated = data.Count > MaxRows;

        var rows = data.Take(MaxRows).Select(a => ReportRow.Of(
            a.At,
            a.UserId.HasValue ? c.UserName(a.UserId) : (a.Actor ?? ""),
            c.TerminalName(a.TerminalId),
            a.Action,
            a.EntityType is null ? null : (a.EntityType + " " + a.EntityId).Trim(),
            c.UserName(a.ApprovedByUserId),
            a.OldValueJson,
            a.NewValueJson)).ToList();
        var table = new ReportTable(null,
            new[]
            {
                new ReportColumn("at", "Time", ColumnType.DateTime),
                new ReportColumn("user", "User", ColumnType.Text),
                new ReportColumn("terminal", "Terminal", ColumnType.Text),
                new ReportColumn("action", "Action", ColumnType.Text),
                new ReportColumn("entity", "Entity", ColumnType.Text),
                new ReportColumn("approved", "Approved by", ColumnType.Text),
                new ReportColumn("before", "Before", ColumnType.Text),
                new ReportColumn("after", "After", ColumnType.Text),
            },
            new[] { new ReportGroup(null, rows) });

        // The notice formats the cap with a thousands separator, as "5,000".
        return await Result(c, new[] { table }, ct,
            truncated ? $"Showing the first {MaxRows:#,##0} entries; narrow the filters to see the rest" : null);
    }
}
