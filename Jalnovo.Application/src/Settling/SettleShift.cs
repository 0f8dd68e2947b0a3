/*
 * Returns the user's open shift on the given terminal, or throws a conflict when none is open or
 * its cash is already counted.
 */
namespace Jalnovo.Application.Settling;

using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Common;

using Jalnovo.Domain.Cash;

/// <summary>The cashier's open shift, required to settle.</summary>
public static class SettleShift
{
    public static async Task<CashierShift> Require(ShiftReader shifts, Guid userId, Guid terminalId, CancellationToken ct)
    {
        var shift = await shifts.OpenFor(userId, terminalId, ct)
            ?? throw new ConflictException("Start your shift first: settling needs your shift on this terminal's drawer.", code: "shift_required");
        // A set CountedAt means the count is done, so no further settling goes into this shift.
        if (shift.CountedAt is not null)
        {
            throw new ConflictException("Your cash is counted already. Close the shift, then start a new one to settle.", code: "already_counted");
        }

        return shift;
    }
}
