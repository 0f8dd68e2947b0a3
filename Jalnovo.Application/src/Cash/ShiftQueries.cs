using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Cash;

/// <summary>
/// Reads about shifts. Queries only — they never write.
///
/// <c>Current()</c> takes no id, because "your open shift on your terminal" is
/// the whole question. <c>Summary</c> returns a single shift by id.
/// </summary>
public sealed class ShiftQueries
{
    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;
    private readonly ShiftReader reader;

    public ShiftQueries(
        IJalnovoDb db, ICurrentSession session, IPermissionService permissions, ShiftReader reader)
    {
        this.db = db;
        this.session = session;
        this.permissions = permissions;
        this.reader = reader;
    }

    /// <summary>
    /// The cashier's own open shift on this terminal. <c>shift</c> is null when
    /// there isn't one. <c>start</c> always comes back: it carries the default
    /// float and the denominations for opening a shift.
    /// </summary>
    public async Task<CurrentShiftDto> Current(CancellationToken ct)
    {
        // Settings are loaded before the terminal check, so the opening defaults come back even
        // when there is no shift to show.
        var user = this.session.RequireUser();
        var settings = await CashSettings.Load(this.db, ct);
        // The start block is built once and returned on every path, so a client can always offer
        // to open a shift.
        var start = new ShiftStartDto(settings.DefaultFloat, settings.Denominations);

        // No terminal means no shift on offer: the terminal is what a shift lives on.
        if (user.TerminalId is not { } terminalId)
        {
            return new CurrentShiftDto(Shift: null, Start: start);
        }

        // Matching on cashier, terminal and open status means a shift this cashier left open on
        // another terminal does not show up here.
        var shift = await this.db.CashierShifts
            .Where(s => s.CashierUserId == user.UserId
                     && s.TerminalId == terminalId
                     && s.Status == ShiftStatus.Open)
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        if (shift is null)
        {
            return new CurrentShiftDto(Shift: null, Start: start);
        }

        // The caller's id goes to the reader along with the shift, so the view is built for the
        // person asking.
        var dto = await this.reader.View(shift, user.UserId, ct);
        return new CurrentShiftDto(dto, start);
    }

    public async Task<ShiftDto> Summary(Guid id, CancellationToken ct)
    {
        var user = this.session.RequireUser();

        // The shift is loaded before the permission check, so an unknown id gives not found even
        // to a caller without the permission.
        var shift = await this.db.CashierShifts
            .Where(s => s.Id == id)
            .AsNoTracking()
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Shift not found.");

        // Someone else's shift is readable only with the day open/close permission.
        if (shift.CashierUserId != user.UserId
            && await this.permissions.Check(user, "day.open_close", ct) != PermissionValue.Allowed)
        {
            throw new Security.PermissionDeniedException("day.open_close");
        }

        // The viewer's id is passed, not the shift owner's, so a supervisor's view is built for
        // the supervisor.
        return await this.reader.View(shift, user.UserId, ct);
    }
}
