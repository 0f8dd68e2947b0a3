namespace Jalnovo.Application.Cash;

/// <summary>The active shift together with its recorded start.</summary>
public sealed record CurrentShiftDto(ShiftDto Shift, ShiftStartDto Start);
