namespace Jalnovo.Application.Settling;

/// <summary>
/// A staffer available to be picked as the brought-by on the settle page.
/// </summary>
/// <param name="IsDefault">The pre-selected person.</param>
public sealed record BroughtByDto(Guid UserId, string Name, string? Role, bool IsDefault);
