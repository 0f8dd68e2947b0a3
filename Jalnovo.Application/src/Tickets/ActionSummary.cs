namespace Jalnovo.Application.Tickets;

/// <summary>What a ticket's action reported, in words, for the endpoint to echo back.</summary>
/// <param name="Text">The money involved, as display text. Use the other fields for values, not this one.</param>
/// <param name="Amount">The amount involved; null when none is known.</param>
/// <param name="Reason">The reason recorded on the line, empty when none was given.</param>
/// <param name="LineId">The affected line; null for whole-ticket actions.</param>
public sealed record ActionSummary(string Text, decimal? Amount, string? Reason = null, Guid? LineId = null);
