using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>The rules a PIN has to pass, and the generator for the ones we issue. Kept in
/// one place so "first PIN", "change PIN" and "reset PIN" can never drift apart: a reset
/// is as strict as a fresh issue.</summary>
public sealed class PinRules(IJalnovoDb db, IPinHasher hasher)
{
    /// <summary>Length/shape, the obvious-pattern rules, and that no other active user
    /// already holds the PIN.</summary>
    public async Task Check(string pin, Guid? forUserId, CancellationToken ct)
    {
        // Shape is checked first, so the pattern rule and the lookup only ever see 4 to 6 digits.
        if (!Pin.IsWellFormed(pin))
            throw new DomainException(
                "A PIN must be 4 to 6 digits.", "pin_invalid");
        if (Pin.IsTooSimple(pin))
            throw new DomainException("That PIN is too easy to guess. Choose another.", "pin_too_simple");

        // The lookup value makes the uniqueness test a plain equality query over stored users,
        // with no need to hash against every row.
        var lookup = hasher.Lookup(pin);
        bool taken = await db.Users
            .AnyAsync(u => u.Active && u.Id != forUserId && u.PinLookup == lookup, ct);
        // The same message serves every clash, so it never reveals which user holds the PIN.
        if (taken) throw Taken();
    }

    /// <summary>A fresh, unclaimed digit string. 10000 combinations and a small shop make
    /// a collision likely, so this retries until the PIN is actually unclaimed rather
    /// than hoping.</summary>
    public async Task<string> Generate(Guid? forUserId, CancellationToken ct, int length = Pin.MinLength)
    {
        // With 10000 four-digit codes this many draws will almost always find a free one unless
        // the shop holds most of them.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            var pin = SecureTokens.Digits(length);
            // Simple draws are skipped and still count as an attempt, so the loop stays bounded.
            if (Pin.IsTooSimple(pin)) continue;
            var lookup = hasher.Lookup(pin);
            // This is the same uniqueness query Check uses. forUserId lets a user keep their own
            // current PIN.
            if (!await db.Users.AnyAsync(u => u.Active && u.Id != forUserId && u.PinLookup == lookup, ct))
                return pin;
        }
        // Longer is the answer when a length keeps colliding, up to the cap.
        return await Generate(forUserId, ct, Math.Min(length + 1, Pin.MaxLength));
    }

    /// <summary>Store a PIN: its hash, its lookup value and its length.</summary>
    public void Apply(User user, string pin)
    {
        // All three fields change together. A stale length or lookup would disagree with the hash.
        user.PinHash = hasher.Hash(pin);
        user.PinLookup = hasher.Lookup(pin);
        user.PinLength = pin.Length;
    }

    /// <summary>The message for a PIN another active user already holds.</summary>
    public static DomainException Taken() => new("Choose a different PIN.", "pin_taken");
}
