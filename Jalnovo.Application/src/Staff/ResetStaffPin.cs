/*
 * Holds three staff actions that follow one pattern: resolve the actor, load the target through
 * LoadManageable with the caller's RowVersion, change the User, write an audit entry, then persist
 * with StaffSave.Save and answer with the user's StaffQueries row. Resetting and reactivating both
 * set a new PIN, either generated for the user or taken from the request, and mark it to be
 * changed. Resetting and deactivating also end the user's sessions and publish an event, and do so
 * only after the save returns; reactivating does neither.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Staff;

/// <summary>
/// Replaces a staff member's PIN; the new plain PIN is returned beside the refreshed row.
/// </summary>
public sealed class ResetStaffPin
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly PinRules _pins;
    private readonly SessionKeeper _sessions;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;
    private readonly TimeProvider _clock;

    public ResetStaffPin(
        IJalnovoDb db,
        StaffAccess access,
        PinRules pins,
        SessionKeeper sessions,
        IAuditLog audit,
        IPosEvents events,
        TimeProvider clock)
    {
        _db = db;
        _access = access;
        _pins = pins;
        _sessions = sessions;
        _audit = audit;
        _events = events;
        _clock = clock;
    }

    // The old PIN is not checked: an admin resetting someone else's does not
    // know it.
    public async Task<StaffSaved> Execute(Guid id, SetPinRequest request, CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var user = await _access.LoadManageable(actor, id, request.RowVersion, ct);

        // With Generate set, PinRules produces a PIN for this user; otherwise a missing NewPin
        // becomes an empty string, and either way Check sees it with the user's id.
        var pin = request.Generate
            ? await _pins.Generate(user.Id, ct)
            : request.NewPin ?? "";

        await _pins.Check(pin, user.Id, ct);
        _pins.Apply(user, pin);

        // A reset PIN is the one they were given, not one they chose.
        user.MustChangePin = true;

        // Whether the PIN was generated or typed by the admin; the PIN itself never goes in.
        _audit.Write(StaffAccess.Audit(
            "staff.pin_reset", user, null, new { generated = request.Generate }, actor));

        await StaffSave.Save(_db, ct);

        // Sessions end and the event goes out only after the save, so a save that throws leaves
        // the old sessions running and publishes nothing.
        await _sessions.EndAllFor(user.Id, "pin_reset", ct);
        await _events.Publish("user.pin_reset", new { UserId = user.Id }, ct);

        var member = (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
        return new StaffSaved(member, pin);
    }
}

public sealed class DeactivateStaff
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly SessionKeeper _sessions;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;
    private readonly TimeProvider _clock;

    public DeactivateStaff(
        IJalnovoDb db,
        StaffAccess access,
        SessionKeeper sessions,
        IAuditLog audit,
        IPosEvents events,
        TimeProvider clock)
    {
        _db = db;
        _access = access;
        _sessions = sessions;
        _audit = audit;
        _events = events;
        _clock = clock;
    }

    public async Task<StaffMemberDto> Execute(Guid id, RowVersionRequest request, CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);

        // Self-deactivation never goes ahead: the user is read untracked and, if
        // EnsureNotLastAdmin throws, that error reaches the caller; otherwise the
        // ForbiddenException does.
        if (id == actor.User.UserId)
        {
            var self = await _db.Users
                .AsNoTracking()
                .FirstAsync(u => u.Id == id, ct);
            await _access.EnsureNotLastAdmin(self, ct);
            throw new ForbiddenException("You can't deactivate yourself. Ask another admin.", "self_deactivate");
        }

        var user = await _access.LoadManageable(actor, id, request.RowVersion, ct);
        // An already inactive user gets their row back with no audit entry, save, session end or
        // event.
        if (!user.Active)
        {
            return (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
        }

        await _access.EnsureNotLastAdmin(user, ct);

        // The before view is taken ahead of the flip so the audit entry shows Active going from
        // true to false.
        var before = StaffAccess.AuditView(user, user.Role.Name);
        user.Active = false;
        _audit.Write(StaffAccess.Audit(
            "staff.deactivated", user, before, StaffAccess.AuditView(user, user.Role.Name), actor));

        await StaffSave.Save(_db, ct);

        await _sessions.EndAllFor(user.Id, "deactivated", ct);
        await _events.Publish("user.deactivated", new { UserId = user.Id }, ct);

        return (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
    }
}

public sealed class ReactivateStaff
{
    private readonly IJalnovoDb _db;
    private readonly StaffAccess _access;
    private readonly PinRules _pins;
    private readonly IAuditLog _audit;
    private readonly TimeProvider _clock;

    public ReactivateStaff(IJalnovoDb db, StaffAccess access, PinRules pins, IAuditLog audit, TimeProvider clock)
    {
        _db = db;
        _access = access;
        _pins = pins;
        _audit = audit;
        _clock = clock;
    }

    public async Task<StaffSaved> Execute(Guid id, SetPinRequest request, CancellationToken ct)
    {
        var actor = await _access.RequireActor(ct);
        var user = await _access.LoadManageable(actor, id, request.RowVersion, ct);
        // Unlike DeactivateStaff, which returns quietly when nothing would change, reactivating an
        // active user is a conflict.
        if (user.Active)
        {
            throw new ConflictException($"{user.Name} is already active.");
        }

        var pin = request.Generate
            ? await _pins.Generate(user.Id, ct)
            : request.NewPin ?? "";

        await _pins.Check(pin, user.Id, ct);

        // Taken after Check but before Apply, so a rejected PIN writes nothing and the audit diff
        // covers the PIN, Active and MustChangePin changes together.
        var before = StaffAccess.AuditView(user, user.Role.Name);

        _pins.Apply(user, pin);
        user.Active = true;
        user.MustChangePin = true;

        _audit.Write(StaffAccess.Audit(
            "staff.reactivated", user, before, StaffAccess.AuditView(user, user.Role.Name), actor));

        await StaffSave.Save(_db, ct);

        var member = (await StaffQueries.Rows(_db, [user], _clock.GetUtcNow(), ct))[0];
        return new StaffSaved(member, pin);
    }
}
