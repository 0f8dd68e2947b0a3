/*
 * Starts a terminal pairing by first deleting expired pairings, then choosing a 6-digit code that
 * no remaining pairing uses. It stores the new pairing with a hash of a random secret and returns
 * the plain code, secret and expiry to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Terminals;

public sealed record PairingStarted(Guid PairingId, string Code, string Secret, DateTimeOffset ExpiresAt);

public sealed class StartPairing
{
    private readonly IJalnovoDb _db;
    private readonly TimeProvider _clock;

    public StartPairing(IJalnovoDb db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<PairingStarted> Execute(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();

        // Sweep expired pairings so codes recycle. An approved pairing the device hasn't claimed
        // yet stays: ClaimPairing still hands its token over after expiry.
        await _db.TerminalPairings.Where(p => p.ExpiresAt < now && (p.TerminalId == null || p.ClaimedAt != null))
            .ExecuteDeleteAsync(ct);

        // Draws codes until one is unused; the sweep above lets the codes of expired pairings be
        // reused.
        string code;
        do { code = SecureTokens.Digits(6); }
        while (await _db.TerminalPairings.AnyAsync(p => p.Code == code, ct));

        // Only the hash is stored, so the returned value is the only plain copy of the secret.
        var secret = SecureTokens.New(32);
        var pairing = new TerminalPairing
        {
            Code = code,
            SecretHash = SecureTokens.Hash(secret),
            CreatedAt = now,
            ExpiresAt = now + TerminalPairing.Lifetime,
        };

        _db.TerminalPairings.Add(pairing);
        await _db.SaveChangesAsync(ct);

        return new PairingStarted(pairing.Id, code, secret, pairing.ExpiresAt);
    }
}
