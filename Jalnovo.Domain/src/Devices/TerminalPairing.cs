using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Devices;

/// <summary>
///   A one-time pairing handshake: the display-only <see cref="Code"/> plus a
///   signed/verifiable payload carrying a per-request secret. The <em>laptop</em>
///   (which cannot discover the terminal's address) claims it with the secret; the
///   <em>terminal</em> polls and redeems it once. See docs/CONTRACT.md §1.
///
///   Security shape: the secret is transported in the payload (which only the
///   pairing device and the terminal ever see), the server stores only
///   <see cref="SecretHash"/> and never persists or returns it. Claiming requires
///   the secret, so the display-only code alone authorises nothing; store is by
///   Id (UUIDv7) so nothing is enumerable without the secret.
/// </summary>
public class TerminalPairing : Entity
{
    /// <summary>
    ///   Lifetime from creation. The web client's client-side expiry timer and
    ///   the QR countdown mirror this constant; keep them in lockstep.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>Human-readable code shown on the terminal (display-only).</summary>
    public string Code { get; set; } = "";

    /// <summary>Hash of the per-request secret embedded in the payload.</summary>
    public string SecretHash { get; set; } = "";

    /// <summary>
    /// ExpiresAt is meant to be CreatedAt plus Lifetime, so a pairing created at 09:00 expires at
    /// 09:10.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>Set when the laptop claims it (the point of no return).</summary>
    public Guid? TerminalId { get; set; }

    /// <summary>Pending internal device-token hash until the terminal redeems.</summary>
    public string? PendingDeviceToken { get; set; }

    /// <summary>
    /// Null means unclaimed; together with TerminalId it marks the claim.
    /// </summary>
    public DateTimeOffset? ClaimedAt { get; set; }
}
