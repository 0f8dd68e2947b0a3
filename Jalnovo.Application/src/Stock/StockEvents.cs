using Jalnovo.Application.Events;

namespace Jalnovo.Application.Stock;

/// <summary>The change topic the stock page listens to, so it redraws as movements land.</summary>
public static class StockEvents
{
    /// <summary>
    /// Publishers and the stock page must use this same string, or the page stops redrawing.
    /// </summary>
    public const string Changed = "stock.changed";

    /// <summary>
    /// Only a short label travels with the event; listeners reload what they show rather than
    /// trusting a payload.
    /// </summary>
    public static Task Publish(IPosEvents events, string what, CancellationToken ct) =>
        events.Publish(Changed, new { what }, ct);
}
