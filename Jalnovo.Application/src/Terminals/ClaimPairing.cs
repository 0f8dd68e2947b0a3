/*
 * Claims a terminal pairing by id and secret. It answers "waiting" until a terminal is attached,
 * then "paired" with the stored device token, clearing that token and marking the pairing claimed
 * in one save.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Terminals;

public sealed record ClaimPairingRequest(Guid PairingId, string Secret);

public sealed record PairingClaim(string Status, string? DeviceToken, Guid? TerminalId, string? TerminalName);

public sealed class ClaimPairing
{
    private readonly IJalnovoDb _db;
    private readonly TimeProvider _clock;

    public ClaimPairing(IJalnovoDb db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<PairingClaim> Execute(ClaimPairingRequest request, CancellationToken ct)
    {
        // One timestamp is read once and used for both the expiry check and ClaimedAt.
        var now = _clock.GetUtcNow();

        var pairing = await _db.TerminalPairings.FirstOrDefaultAsync(p => p.Id == request.PairingId, ct);
        // An unknown id, a wrong secret and an already claimed pairing all fail with the same
        // message. A null secret is hashed as an empty string.
        if (pairing is null || pairing.SecretHash != SecureTokens.Hash(request.Secret ?? "") || pairing.ClaimedAt is not null)
        {
            throw new NotFoundException("Pairing not found. Start again.");
        }

        if (pairing.TerminalId is null)
        {
            // Expiry is checked only while no terminal is attached. An ExpiresAt equal to now
            // already counts as expired.
            return pairing.ExpiresAt <= now
                ? throw new NotFoundException("The pairing code has expired. Start again.")
                : new PairingClaim("waiting", null, null, null);
        }

        // AsNoTracking: only the already-tracked pairing is written below.
        var terminal = await _db.Terminals.AsNoTracking()
            .FirstAsync(t => t.Id == pairing.TerminalId, ct);

        // Single use: hand over the token now and forget it. A lost response is answered
        // by re-pairing, not by asking again.
        var token = pairing.PendingDeviceToken;
        pairing.PendingDeviceToken = null;
        // Setting ClaimedAt makes any later call fail the first check.
        pairing.ClaimedAt = now;
        await _db.SaveChangesAsync(ct);

        return new PairingClaim("paired", token, terminal.Id, terminal.Name);
    }
}
