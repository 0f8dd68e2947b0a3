using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Settings;
using Jalnovo.Licensing;

namespace Jalnovo.Application.Setup;

/// <summary>
/// The one place licence rules live.
///
/// Two deliberate asymmetries, both from the business model:
///  – <b>Reading never fails.</b> A clock that has never run degrades to "expired", never to a 500;
///  – <b>Only features are gated.</b> <see cref="Require"/> is called from admin handlers, the
///    pairing actions and live-state publishing — never from Sales, Till, Stock put-away,
///    Refunds, Customers, Auth or Setup. Everything that opens a bill keeps working forever.
/// </summary>
public sealed class LicenceService(
    IJalnovoDb db, LicenceOptions options, ICurrentSession session,
    IPermissionService permissions, IAuditLog audit, IPosEvents events, TimeProvider clock)
{
    /// <summary>The only key shipping code trusts. Editing it requires a new build — which it
    /// should: a key that could be pasted in would also be forgeable by taking it apart.</summary>
    public const string ProductionPublicKey = "2ew8OJM3O9sadOQm/RzbFzBUMzEX6N8mfAiGE9w0mkY=";

    /// <summary>For tests only. Trusted only when the options accept the test key.</summary>
    public const string TestPublicKey = "M1lWbg6p6uU3NqXaD4ZOqjrEJ+51fcbHB8yjnVjaDWI=";

    /// <summary>Keys this build trusts. Test builds also trust <see cref="TestPublicKey"/>.</summary>
    public IEnumerable<byte[]> PublicKeys => options.AcceptTestKey
        ? [Convert.FromBase64String(ProductionPublicKey), Convert.FromBase64String(TestPublicKey)]
        : [Convert.FromBase64String(ProductionPublicKey)];

    // -------------------------------------------------------------- Queries

    /// <summary>The row the current machine is running against (an install has normally had
    /// exactly one, but "normally" is not a schema constraint).</summary>
    public async Task<Licence?> Current(CancellationToken ct) =>
        await db.Licences.OrderBy(l => l.Id).FirstOrDefaultAsync(ct);

    /// <summary>The clock the policy judges by: the machine's, raised to the highest instant
    /// this install has ever seen, so turning it back buys nothing. Persists only when the
    /// clock has moved forward.</summary>
    public async Task<DateTimeOffset> Now(CancellationToken ct)
    {
        var licence = await Current(ct);
        var clockNow = clock.GetUtcNow();
        // Only a forward move is stored, so a clock turned back leaves LastSeenAt at the highest
        // instant seen and no write happens; a null LastSeenAt always counts as a move.
        // Written in one statement that only ever raises it, so requests at the same moment don't clash
        // over the licence's row version, and the caller's own pending changes aren't saved with it.
        if (licence is not null && (licence.LastSeenAt is null || clockNow > licence.LastSeenAt.Value))
            await db.Licences.Where(l => l.Id == licence.Id && (l.LastSeenAt == null || l.LastSeenAt < clockNow))
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.LastSeenAt, clockNow), ct);
        // The policy is handed the live clock reading as well as the licence, so the instant it
        // judges by is decided there, not here.
        return LicencePolicy.Now(licence, clockNow);
    }

    /// <summary>Everything the Settings page prints about the licence.</summary>
    public async Task<LicenceStatusDto> Status(CancellationToken ct)
    {
        // Now runs before Current so any LastSeenAt update is saved first and the row read next
        // carries it.
        var now = await Now(ct);
        var licence = await Current(ct);
        var status = LicencePolicy.Status(licence, now);
        var used = await TerminalsInUse(ct);
        var daysLeft = LicencePolicy.DaysLeft(licence, now);

        // Only Trial, ExpiresSoon, Grace and Expired produce a message; every other status
        // leaves it null.
        var message = status switch
        {
            LicenceStatus.Trial => $"Trial: {daysLeft} days left · Enter licence key",
            LicenceStatus.ExpiresSoon => $"Your licence ends in {daysLeft} days. Enter a new key to keep everything working.",
            LicenceStatus.Grace => $"Your licence has ended. In {Math.Max(0, (int)Math.Ceiling((licence!.ExpiresAt!.Value + LicencePolicy.Grace - now).TotalDays))} days the Menu, Stock, Reports and Settings pages and pairing will wait for a new key. Selling never stops.",
            LicenceStatus.Expired => "Your licence has ended. Enter a new key to use the Menu, Stock, Reports and Settings pages and to pair terminals. Selling, printing and settling still work.",
            _ => null,
        };

        // A limit of 0 means unlimited, so OverLimit stays false however many terminals
        // are paired.
        var limit = TerminalLimit(licence);
        return new LicenceStatusDto(
            Status: status.ToString(),
            IsTrial: licence?.IsTrial ?? false,
            Edition: licence?.Edition,
            Business: licence?.BusinessName,
            LicenceId: licence?.LicenceId,
            TerminalLimit: limit,
            TerminalsUsed: used,
            ExpiresAt: licence?.ExpiresAt,
            DaysLeft: daysLeft,
            SupportUntil: licence?.SupportUntil,
            OverLimit: limit > 0 && used > limit,
            Banner: message);
    }

    // -------------------------------------------------------------- Mutations

    /// <summary>
    /// Accept a key. Superuser-only for the same reason <see cref="SettingsService"/> is; also
    /// allowed from the wizard's Done step (the customer is proving their own business).
    /// </summary>
    public async Task<LicenceStatusDto> Enter(EnterLicenceRequest r, bool asSetup, CancellationToken ct)
    {
        // Setup runs before any session exists, so the permission check is skipped only when the
        // caller says it is the setup flow.
        if (!asSetup) await permissions.Require(session.RequireUser(), "settings.manage", null, ct);

        // Every failure from the verifier is the same sentence on purpose: once a bad key says
        // "expired" and a forged one says "that isn't valid", the difference is itself useful.
        if (LicenceKeys.TryRead(r.Key, PublicKeys, out var p) != LicenceKeyProblem.None)
            throw new DomainException("That licence key isn't valid. Check it was copied completely.", "licence_invalid");

        // The key must name the business already saved in settings; a key for a different business
        // is refused before anything is written.
        var shop = await SettingsRegistry.Load(db, ct);
        var business = shop.String("business.name");
        if (!LicenceKeys.SameBusiness(p.Business, business))
            throw new DomainException($"This key is for '{p.Business}'.", "licence_wrong_business");

        // Current takes the lowest Id, so an existing row is overwritten in place and no second
        // licence row is created.
        var before = await Current(ct);

        var licence = before ?? new Licence { Key = "", BusinessName = "", Edition = "" };
        if (before is null) db.Licences.Add(licence);

        // The key is trimmed before storing so pasted whitespace is not kept.
        licence.Key = r.Key.Trim();
        licence.LicenceId = p.Id;
        licence.BusinessName = p.Business;
        licence.Edition = p.Edition;
        licence.TerminalLimit = p.MaxTerminals;
        licence.IssuedAt = p.Issued;
        licence.ExpiresAt = p.Expires;
        licence.SupportUntil = p.SupportUntil;
        // Entering a key always ends a trial, even when the row being overwritten was the trial
        // row.
        licence.IsTrial = false;
        licence.LastCheckedAt = clock.GetUtcNow();

        // Before is captured from the row as it was loaded, ahead of the save, so the audit shows
        // the old terms against the new ones.
        audit.Write(new AuditRecord("licence.entered", "Licence", p.Id,
            OldValue: before is null ? null
                : new { before.LicenceId, before.Edition, before.TerminalLimit, before.ExpiresAt, before.IsTrial },
            NewValue: new
            {
                LicenceId = p.Id, Edition = p.Edition, MaxTerminals = p.MaxTerminals,
                ExpiresAt = p.Expires, SupportUntil = p.SupportUntil,
            },
            Actor: asSetup ? "setup" : null));
        // The event is published only after the save, so listeners that re-read the licence see
        // the new row.
        await db.SaveChangesAsync(ct);
        await events.Publish("licence.changed", new { state = "entered" }, ct);

        // Status re-reads through Now, so the returned DTO reflects the saved row rather than the
        // request.
        return await Status(ct);
    }

    /// <summary>"Try it for 30 days" on a fresh install (from setup, so no session yet).
    /// The business name is the one already in the settings.</summary>
    public async Task<LicenceStatusDto> StartTrial(bool asSetup, CancellationToken ct)
    {
        // As in Enter, setup callers skip the permission check because no user is signed in yet.
        if (!asSetup) await permissions.Require(session.RequireUser(), "settings.manage", null, ct);

        // A trial is refused whenever any licence row exists, so a trial cannot be restarted after
        // it or a paid key.
        if (await Current(ct) is not null)
            throw new DomainException("This install already has a licence or a trial.", "licence_trial_used");

        // One clock reading is shared by all the dates, so ExpiresAt is exactly 30 days after
        // IssuedAt: issued at 09:00 on day 1 expires at 09:00 on day 31.
        var now = clock.GetUtcNow();
        var shop = await SettingsRegistry.Load(db, ct);
        db.Licences.Add(new Licence
        {
            IsTrial = true,
            Key = "",
            Edition = "Trial",
            BusinessName = shop.String("business.name"),
            TerminalLimit = 2,
            IssuedAt = now,
            ExpiresAt = now.AddDays(30),
            LastSeenAt = now,
            LastCheckedAt = now,
        });

        audit.Write(new AuditRecord("licence.trial_started", "Licence", null, null,
            new { Days = 30, MaxTerminals = 2 },
            Actor: asSetup ? "setup" : null));
        await db.SaveChangesAsync(ct);
        await events.Publish("licence.changed", new { state = "trial" }, ct);
        return await Status(ct);
    }

    // -------------------------------------------------------------- Gating

    /// <summary>
    /// Refuse a <b>feature</b> while the licence is Expired. The message names the cost in
    /// money-free words: who waits, not what it costs.
    /// </summary>
    public async Task Require(LicensedFeature feature, CancellationToken ct)
    {
        // Status is judged by Now, which also records a forward clock move while gating.
        var licence = await Current(ct);
        var now = await Now(ct);
        // Only Expired blocks; Trial, ExpiresSoon and Grace all let the feature through.
        if (LicencePolicy.Status(licence, now) != LicenceStatus.Expired) return;

        // Any feature value not listed here is reported as Settings.
        var what = feature switch
        {
            LicensedFeature.Pairing => "Pairing new terminals",
            LicensedFeature.Menu => "The Menu page",
            LicensedFeature.Inventory => "The Stock pages",
            LicensedFeature.Analytics => "Reports",
            _ => "Settings",
        };
        // ForbiddenException carries the code licence_expired so callers can tell a lapsed licence
        // from a missing permission.
        throw new ForbiddenException(
            $"{what} waits for a licence key. Enter one in Settings → Licence. Selling, printing and settling still work.",
            "licence_expired");
    }

    /// <summary>0 means unlimited.</summary>
    public static int TerminalLimit(Licence? licence) => licence?.TerminalLimit ?? 0;

    /// <summary>Terminals still paired.</summary>
    public Task<int> TerminalsInUse(CancellationToken ct) =>
        db.Terminals.CountAsync(t => t.DeviceTokenHash != null && t.RevokedAt == null, ct);
}
