using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

public sealed record ChangePinRequest(string NewPin);

/// <summary>
///     A signed-in staff member puts in a fresh PIN. The PIN is checked against
///     the PIN rules; only when it passes is it stored and the forced-change
///     flag cleared.
/// </summary>
public sealed class ChangePin
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPinHasher _hasher;
    private readonly PinRules _rules;
    private readonly IAuditLog _audit;

    public ChangePin(IJalnovoDb db, ICurrentSession session, IPinHasher hasher, PinRules rules, IAuditLog audit)
    {
        _db = db;
        _session = session;
        _hasher = hasher;
        _rules = rules;
        _audit = audit;
    }

    public async Task Execute(ChangePinRequest request, CancellationToken ct)
    {
        var current = _session.RequireUser();
        var pin = request.NewPin ?? "";

        // The session holds only the id, so the row is loaded here to compare and update the
        // stored PIN.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == current.UserId, ct)
                   ?? throw new NotFoundException("User not found.");

        // Asking for the PIN you already have is not a change.
        if (Pin.IsWellFormed(pin) && _hasher.Verify(pin, user.PinHash))
            throw new DomainException("Choose a PIN different from your current one.", "pin_unchanged");

        await _rules.Check(pin, user.Id, ct);
        _rules.Apply(user, pin);
        user.MustChangePin = false;

        // The audit always records forced as going from true to false, even when the flag was
        // already clear.
        _audit.Write(new AuditRecord("auth.pin_changed", nameof(User), user.Id.ToString(),
            OldValue: new { forced = true }, NewValue: new { forced = false }));

        // A failed save other than a concurrency clash is reported as the PIN being taken, which
        // relies on a unique constraint on the stored PIN; concurrency errors pass through
        // unchanged.
        try { await _db.SaveChangesAsync(ct); }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            when (ex is not Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        { throw PinRules.Taken(); }
    }
}
