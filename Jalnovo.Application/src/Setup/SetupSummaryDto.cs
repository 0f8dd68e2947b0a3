using Jalnovo.Application.Settings;
using Jalnovo.Domain.Setup;

namespace Jalnovo.Application.Setup;

/// <summary>One line of the summary, and the screen a skipped step sends the owner back to.</summary>
public sealed record SummaryLine(string Step, string Title, string Text, bool Skipped, string LaterLink);

/// <summary>The setup assistant's last screen: what it did, what it skipped, and what is still open.</summary>
public sealed record SetupSummaryDto(IReadOnlyList<SummaryLine> Lines);
