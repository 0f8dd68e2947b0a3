using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// One failed PIN sign-in at a terminal, scanned over a window to lock the
/// terminal (see <see cref="LoginLockout"/>). Terminal-keyed on purpose: the lock
/// spans accounts, and an unknown PIN must count too.
/// </summary>
public class PinFailure : Entity
{
    public Guid TerminalId { get; set; }
    /// <summary>
    /// Only failures inside LoginLockout.Window, counted per terminal, count toward a lock. Older
    /// rows stop mattering.
    /// </summary>
    public DateTimeOffset At { get; set; }
}
