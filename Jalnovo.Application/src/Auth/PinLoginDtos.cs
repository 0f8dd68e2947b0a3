/*
 * Data shapes for a PIN sign-in: the PIN sent in, and the session's user, expiry and idle limit
 * returned.
 */
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Auth;

public sealed record PinLoginRequest(string Pin);

public sealed record LoginResult(
    SessionUser User,
    bool MustChangePin,
    DateTimeOffset ExpiresAt,
    int? IdleLogoutMinutes);
