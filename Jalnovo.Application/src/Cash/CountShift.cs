using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Cash;

/// <summary>
/// The count. The cashier types what's in the drawer.
///
/// The expected figure is computed here and written down on the shift, along with
/// the difference.
///
/// Recording the count does not close the shift.
/// </summary>
public sealed class CountShift
{
    private const int MaxNoteLength = 300;

    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly ShiftReader reader;
    private readonly IAuditLog audit;
    private readonly TimeProvider clock;

    public CountShift(
        IJalnovoDb db, ICurrentSession session, ShiftReader reader, IAuditLog audit, TimeProvider clock)
    {
        this.db = db;
        this.session = session;
        this.reader = reader;
        this.audit = audit;
        this.clock = clock;
    }

    public async Task<ShiftDto> Execute(Guid id, CountShiftRequest request, CancellationToken ct)
    {
        var user = this.session.RequireUser();

        // Only the cashier's own shift, and only while it is still open.
        var shift = await OwnOpenShift.Load(this.db, id, user.UserId, ct);

        var settings = await CashSettings.Load(this.db, ct);

        // With blind counting on, a count is submitted once; re-counting would
        // overwrite the figures already recorded.
        if (settings.BlindCount && shift.CountedAt is not null)
        {
            throw new ConflictException("The count was already submitted. A supervisor signs it off now.", "already_counted");
        }

        // Trimming comes before the length check, so surrounding spaces don't count toward the
        // limit; a note that trims to empty is stored as null below.
        var note = request.Note?.Trim();
        if (note is not null && note.Length > MaxNoteLength)
        {
            throw new Jalnovo.Domain.Common.DomainException(
                $"The note can be at most {MaxNoteLength} characters.", null);
        }

        // A missing count is treated as an empty count rather than an error.
        var count = request.Count ?? new CashCount(null, null, null);
        var counted = count.Amount(settings.Denominations);

        var figures = await this.reader.Figures(shift.Id, ct);
        // The expected figure is fixed at the time of counting and stored, so later movements
        // don't change a recorded difference.
        var expected = figures.Expected(shift.OpeningFloat);

        // A missing count is stored as a count holding only the computed total; if the count gives
        // no JSON, a bare total object is stored instead.
        shift.CountJson = (request.Count ?? new CashCount(null, null, counted)).ToJson()
            ?? JsonSerializer.Serialize(new { total = counted });
        shift.Counted = counted;
        shift.CountedAt = this.clock.GetUtcNow();
        shift.Expected = expected;
        // A positive difference means more cash than expected. For example, counted 480 against
        // expected 500 stores -20.
        shift.Difference = counted - expected;
        shift.Note = string.IsNullOrEmpty(note) ? null : note;

        // The audit entry is queued before the save, so it goes out in the same SaveChanges as the
        // shift.
        this.audit.Write(new AuditRecord(
            "shift.counted",
            nameof(CashierShift), shift.Id.ToString(),
            OldValue: null,
            NewValue: new { counted, expected, difference = shift.Difference, blindCount = settings.BlindCount }));

        await this.db.SaveChangesAsync(ct);

        return await this.reader.View(shift, user.UserId, ct);
    }
}

/// <summary>Loads a shift that must be the caller's own and still open.</summary>
internal static class OwnOpenShift
{
    public static async Task<CashierShift> Load(
        IJalnovoDb db, Guid id, Guid userId, CancellationToken ct)
    {
        // Tracked load, unlike the queries, because callers change the returned shift and save it.
        var shift = await db.CashierShifts.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new NotFoundException("Shift not found.");

        if (shift.CashierUserId != userId)
        {
            throw new ForbiddenException("This is another cashier's shift.", "not_your_shift");
        }

        if (!shift.IsOpen)
        {
            throw new ConflictException("This shift is closed and can't be changed.", "shift_closed");
        }

        return shift;
    }
}
