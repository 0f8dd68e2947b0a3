using System.Globalization;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Printers;

/// <summary>
/// Shared support for the printer administration commands: the permission check, the printers
/// table and the check of a typed printer address.
///
/// One printer can serve both jobs on a terminal (its dispensing slips and its receipts and
/// day-end reports), so the table lists every terminal that uses it and what for.
/// </summary>
public sealed class PrinterAdmin
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly DevelopmentHost? _host;

    public PrinterAdmin(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
        IApprovalTokenSource approval, DevelopmentHost? host = null)
    {
        _db = db; _session = session; _permissions = permissions; _approval = approval; _host = host;
    }

    /// <summary>
    /// Any operator working with printers must hold "devices.manage"; the approval token is passed
    /// along with the current user, who must be signed in.
    /// </summary>
    public Task<PermissionGrant> Require(CancellationToken ct)
        => _permissions.Require(_session.RequireUser(), "devices.manage", _approval.ApprovalToken, ct);

    /// <summary>Every printer, with how many jobs failed on it.</summary>
    public async Task<IReadOnlyList<PrinterRow>> Rows(Guid? onlyId, CancellationToken ct)
    {
        // A null onlyId returns every printer; a given id returns at most that one, or an empty
        // list when it does not exist.
        var printers = await _db.Printers.AsNoTracking().Include(p => p.OwningTerminal)
            .Where(p => onlyId == null || p.Id == onlyId).OrderBy(p => p.Name).ToListAsync(ct);

        // Which terminal uses which printer, for both jobs.
        var terminals = await _db.Terminals.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);

        // Counted in the database per printer; a printer with no failed jobs has no entry and
        // shows 0 through GetValueOrDefault.
        var failed = await _db.PrintJobs.AsNoTracking()
            .Where(j => j.Status == PrintJobStatus.Failed)
            .GroupBy(j => j.PrinterId)
            .Select(g => new { PrinterId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.PrinterId, x => x.Count, ct);

        // Every terminal is checked against each printer, so a printer no terminal uses gets an
        // empty UsedBy list.
        return printers.Select(p => new PrinterRow(p.Id, p.Name, p.ConnectionMode, p.Address,
            p.OwningTerminalId, p.OwningTerminal?.Name, p.ConnectionText(p.OwningTerminal?.Name),
            p.PaperWidthMm, p.CutAfterSlip, p.OpenDrawerOnReceipt, p.Active, p.Status,
            p.LastError, p.LastPrintedAt, failed.GetValueOrDefault(p.Id), UsedBy(p.Id, terminals), p.DispenseTemplate,
            p.RowVersion)).ToList();
    }

    /// <summary>Which of this site's terminals print on a given printer, and what each uses it for.</summary>
    public static IReadOnlyList<PrinterUse> UsedBy(Guid printerId, IEnumerable<Terminal> terminals)
        => terminals.Select(t => new PrinterUse(t.Name, new[]
        {
            t.DispensePrinterId is { } d && d == printerId ? "Dispense \"" + t.EffectiveDispenseHeader + "\"" : null,
            t.ReceiptPrinterId is { } r && r == printerId ? "Bills and receipts" : null,
        }.OfType<string>().ToList()))
        .Where(u => u.Roles.Count > 0)
        .ToList();

    /// <summary>
    /// The destination for what was typed, checked for the wrong shaped value. "Via terminal" is
    /// for a printer plugged into a terminal; anything else is a printer on the network or shared
    /// from Windows.
    /// </summary>
    public async Task<string> ValidAddress(PrinterConnection mode, string? address,
        Guid? owningTerminalId, CancellationToken ct)
    {
        // A null address is treated as empty, and surrounding spaces never reach the stored value.
        var typed = address?.Trim() ?? "";

        switch (mode)
        {
            case PrinterConnection.File:
                // Only a host that reports development accepts File; with no host given it is
                // always refused.
                if (_host?.IsDevelopment != true)
                    throw new DomainException("The File printer is for development only. Choose Network, Windows share or Via terminal.",
                        "development_only");
                return "";

            case PrinterConnection.ViaTerminal:
                // A missing terminal id and an id with no matching terminal both give the same
                // error.
                if (owningTerminalId is not { } tid || !await _db.Terminals.AnyAsync(t => t.Id == tid, ct))
                    throw new DomainException("Choose the terminal the printer is plugged into.", "address_required");
                if (typed.Length == 0)
                    throw new DomainException("Choose the printer's name on that terminal.", "address_required");
                return typed;

            case PrinterConnection.Network9100:
            {
                // Accepts a bare IP (port 9100 implied) or IP:port.
                var host = typed;
                var port = 9100;
                // The last colon splits off the port. A colon in the first position leaves an
                // empty host, so ":9100" fails.
                var colon = typed.LastIndexOf(':');
                if (colon >= 0) host = typed[..colon];

                var valid = host.Length > 0 && !host.Contains(' ');
                if (valid && colon > 0)
                {
                    valid = int.TryParse(typed[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                            && port is >= 1 and <= 65535;
                }
                if (!valid)
                    throw new DomainException("Enter the printer's IP address, and the port if it isn't 9100 (e.g. 192.168.1.50:9100).",
                        "address_required");
                return $"{host}:{port}";
            }

            case PrinterConnection.WindowsShare:
                // Needs two leading backslashes, a server of at least one character, a further
                // backslash and a share name after it. "\\A\B" is five characters and passes,
                // while "\\A\" is refused.
                if (!typed.StartsWith(@"\\", StringComparison.Ordinal) || typed.Length < 5
                    || typed[2..].IndexOf('\\') < 1 || typed.EndsWith('\\'))
                    throw new DomainException(@"Enter the share name like \\COUNTER-A\TicketPrinter1.", "address_required");
                return typed;
        }

        // Reached only by a connection value not handled above.
        return "";
    }
}

