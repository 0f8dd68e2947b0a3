/*
 * Builds a read-only health report for a caller holding settings.manage, gathering the business
 * name, terminals, printers, the newest failed print jobs, the open ticket count and the open work
 * period's start, plus back-up health and runs. The permission check comes first, then the reads,
 * then an audit record is written and saved, and only then is the summary returned. A query that
 * fails before the audit step leaves no download record.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Support;

/// <summary>The read-only diagnostics report — "can it save, is the
/// back-up fresh, why did that till job fail". Secrets never appear: counts and
/// last-seen times, no tokens, no manager PINs. The download is itself audited.
/// settings.manage.</summary>
public sealed class Diagnostics
{
    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;
    private readonly IBackupEngine backups;
    private readonly IAuditLog audit;
    private readonly TimeProvider clock;

    /// <summary>How many recent failures/runs the report carries.</summary>
    public const int Recent = 50;

    /// <summary>Initialises a new instance of the <see cref="Diagnostics"/> class.</summary>
    public Diagnostics(
        IJalnovoDb db,
        ICurrentSession session,
        IPermissionService permissions,
        IBackupEngine backups,
        IAuditLog audit,
        TimeProvider clock)
    {
        this.db = db;
        this.session = session;
        this.permissions = permissions;
        this.backups = backups;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>Builds the diagnostics document.</summary>
    public async Task<DiagnosticsSummary> Collect(CancellationToken ct)
    {
        // Checked before any data is read, with the signed-in user from the session.
        await this.permissions.Require(this.session.RequireUser(), "settings.manage", ct: ct);
        // Captured once, so the report timestamp and the back-up health check use the same
        // instant.
        var now = this.clock.GetUtcNow();
        var business = await this.db.BusinessSettings.AsNoTracking()
            .Select(b => b.Name)
            .FirstOrDefaultAsync(ct)
            ?? string.Empty;

        var terminals = await this.db.Terminals.AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new DiagnosticTerminal(t.Name, t.Active, t.DeviceTokenHash != null, t.AppVersion, t.LastSeenAt))
            .ToListAsync(ct);
        var printerRows = await this.db.Printers.AsNoTracking()
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        // Projected in memory after loading, so the enum ToString calls run in .NET.
        var printers = printerRows
            .Select(p => new DiagnosticPrinter(p.Name, p.ConnectionMode.ToString(), p.PaperWidthMm, p.Status.ToString(), p.LastError))
            .ToList();
        // Newest first and capped at Recent, so at most 50 failed jobs are listed.
        var failedRows = await this.db.PrintJobs.AsNoTracking()
            .Include(j => j.Printer)
            .Where(j => j.Status == PrintJobStatus.Failed)
            .OrderByDescending(j => j.CreatedAt)
            .Take(Recent)
            .ToListAsync(ct);
        var failed = failedRows
            .Select(j => new DiagnosticPrintJob(j.CreatedAt, j.Printer?.Name ?? string.Empty, j.Kind.ToString(), j.Attempts, j.LastError))
            .ToList();

        var openTickets = await this.db.Tickets.CountAsync(t => t.Status == TicketStatus.Open, ct);
        // The nullable cast makes "no open work period" come back as null, not a default date.
        var day = await this.db.WorkPeriods.AsNoTracking()
            .Where(w => w.IsOpen)
            .Select(w => (DateTimeOffset?)w.OpenedAt)
            .FirstOrDefaultAsync(ct);

        this.audit.Write(new AuditRecord("diagnostics.downloaded", "System"));
        await this.db.SaveChangesAsync(ct);

        return new DiagnosticsSummary(
            now,
            business,
            terminals,
            printers,
            failed,
            this.backups.Health(now),
            [.. this.backups.List().Take(Recent)],
            openTickets,
            day);
    }
}
