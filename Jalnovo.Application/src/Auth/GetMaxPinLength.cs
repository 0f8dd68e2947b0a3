using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

/// <summary>
///     The longest PIN among active users, read by a terminal to set the digit
///     count of its sign-in pad.
/// </summary>
public sealed class GetMaxPinLength
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;

    public GetMaxPinLength(IJalnovoDb db, ICurrentSession session)
    {
        _db = db;
        _session = session;
    }

    public async Task<int> Execute(CancellationToken ct)
    {
        // Only a terminal session may read this; a staff session is refused.
        _session.RequireTerminal();

        // Six digits if there is no active user, and never below four or
        // above six.
        return Math.Clamp(
            await _db.Users.Where(u => u.Active).MaxAsync(u => (int?)u.PinLength, ct) ?? Pin.MaxLength, Pin.MinLength, Pin.MaxLength);
    }
}
