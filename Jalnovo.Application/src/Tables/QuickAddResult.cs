namespace Jalnovo.Application.Tables;

/// <summary>What a quick add did: the tables it made, and the names it left out.</summary>
public sealed record QuickAddResult(IReadOnlyList<string> Added, IReadOnlyList<string> Skipped);
