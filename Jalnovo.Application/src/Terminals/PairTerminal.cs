using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Terminals;

/// <summary>
/// Pairs a device with a new or existing terminal, using the pairing code the device shows.
/// </summary>
public sealed class PairTerminal(
    IJalnovoDb db,
    TerminalAdmin admin,
    PairingGuard guard,
    SessionKeeper sessions,
    IAuditLog audit,
    IPosEvents events,
    ICurrentSession session,
    LicenceService licences,
    TimeProvider clock)
{
    /// <summary>
    /// Checks permission, user and the attempt guard before the code is looked up, so a caller who
    /// keeps guessing codes is stopped before the lookup.
    /// </summary>
    public async Task<PairingCompleted> Execute(PairTerminalRequest request, CancellationToken ct)
    {
        PermissionGrant grant = await admin.Require(ct);
        Guid userId = session.RequireUser().UserId;
        guard.EnsureAllowed(userId);

        DateTimeOffset now = clock.GetUtcNow();

        // Only ASCII digits are kept, so spaces or dashes typed into the code still match. A null
        // code becomes empty and fails the lookup.
        string code = new string((request.Code ?? "").Where(char.IsAsciiDigit).ToArray());
        // A pairing counts only while unexpired and not yet claimed by a terminal, so a code works
        // once.
        TerminalPairing? pairing = await db.TerminalPairings
            .FirstOrDefaultAsync(p => p.Code == code && p.ExpiresAt > now && p.TerminalId == null, ct);
        if (pairing is null)
        {
            // Each miss is reported to the guard, which is what can make EnsureAllowed refuse
            // later attempts.
            guard.Wrong(userId);
            throw new DomainException("Code not found or expired.", "pairing_code");
        }

        Terminal terminal;
        if (request.TerminalId is { } id)
        {
            terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == id, ct)
                       ?? throw new NotFoundException("Terminal not found.");
        }
        else
        {
            string name = request.NewTerminalName?.Trim() ?? "";
            if (name.Length is < 2 or > 40)
                throw new DomainException("Give the new terminal a name of 2 to 40 characters.");

            // Two terminals with the same name is possible and useless: which does the admin look at, and
            // which has lost its connection? Say so here, where the mistake is made.
            string upper = name.ToUpperInvariant();
            if (await db.Terminals.AnyAsync(t => t.Name.ToUpper() == upper, ct))
                throw new DomainException(
                    $"There is already a terminal called {name}. Choose it from the list instead.");

            // A new terminal sells from the location named "Bar" when one exists, otherwise from
            // none.
            Guid? barId = await db.StockLocations
                .Where(l => l.Name == "Bar").Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
            // Added only once the licence checks below pass: they save, and a refused pairing
            // must leave no terminal behind.
            terminal = new Terminal { Name = name, SellsFromLocationId = barId };
        }

        // This is read before the revoke below, which may change the paired state.
        bool replacingAnother = terminal.IsPaired;
        if (replacingAnother && !request.ConfirmReplace)
        {
            throw new ConflictException(
                $"{terminal.Name} is paired with another device. Pairing again logs that device out.",
                code: "already_paired");
        }

        // A licence allotment is about new capacity. Replacing the paired device on an
        // existing terminal keeps capacity unchanged, so it must remain allowed after
        // the licence reaches its allotment.
        await licences.Require(LicensedFeature.Pairing, ct);
        Licence licence = await licences.Current(ct);
        int limit = LicenceService.TerminalLimit(licence);
        // A limit of zero or less means no cap. The terminal being paired is left out of the
        // count, so re-pairing never counts itself.
        if (limit > 0 && !replacingAnother)
        {
            int used = await db.Terminals.CountAsync(
                t => t.DeviceTokenHash != null && t.RevokedAt == null && t.Id != terminal.Id, ct);
            if (used >= limit)
                throw new DomainException($"Your licence allows {limit} terminals.", "licence_limit");
        }
        if (request.TerminalId is null) db.Terminals.Add(terminal);

        // Pairing again is admitting a different device. The old one must not keep ringing
        // or stay signed in until it happens to ask for the orders again.
        if (replacingAnother)
            await RevokeTerminal.Revoke(db, sessions, terminal, now, ct);

        string token = SecureTokens.New(32);
        terminal.DeviceTokenHash = SecureTokens.Hash(token);
        // Clearing RevokedAt after the revoke above leaves the terminal active with the new token
        // hash.
        terminal.RevokedAt = null;

        pairing.TerminalId = terminal.Id;
        // The plain token is kept on the pairing for the device to collect. Only its hash is
        // stored on the terminal.
        pairing.PendingDeviceToken = token;

        audit.Write(new AuditRecord("terminal.paired", "Terminal", terminal.Id.ToString(),
            new { Replaced = replacingAnother }, new { Paired = true, terminal.Name, Replaced = replacingAnother },
            ApprovedByUserId: grant.ApprovedByUserId));
        // Events are published only after the save succeeds, so listeners never see a pairing that
        // failed to persist.
        await db.SaveChangesAsync(ct);

        if (replacingAnother)
            await events.Publish("terminal.revoked", new { TerminalId = terminal.Id }, ct);
        await events.Publish("terminal.status", new { TerminalId = terminal.Id }, ct);

        return new PairingCompleted(terminal.Id, terminal.Name);
    }
}
