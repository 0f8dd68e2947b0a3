namespace Jalnovo.Application.Cash;

/// <summary>Inputs for starting a till shift: the opening float and the denominations counted.</summary>
public sealed record ShiftStartDto(decimal DefaultFloat, IReadOnlyList<int> Denominations);
