using System.Collections.Concurrent;

namespace Jalnovo.Application.Terminals;

/// <summary>
/// Which terminals have a live connection, and when one went away. Needs no
/// database: a terminal that drops its connection still reads as online for
/// <see cref="Grace"/>, so a quick reconnect doesn't flicker.
/// </summary>
public sealed class TerminalPresence(TimeProvider clock)
{
    /// <summary>How long a disconnect looks connected.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, Guid> _connections = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastDisconnect = new();
    private readonly ConcurrentDictionary<Guid, bool> _published = new();

    public void Connected(Guid terminalId, string connectionId)
    {
        // One terminal can hold several connections at once. A reconnect clears the disconnect
        // stamp, so LastDisconnect goes back to null.
        _connections[connectionId] = terminalId;
        _lastDisconnect.TryRemove(terminalId, out _);
    }

    public void Disconnected(string connectionId)
    {
        // An unknown or already-removed connection id is ignored, so a repeated disconnect has no
        // effect.
        if (!_connections.TryRemove(connectionId, out var terminalId)) return;
        // Only stamp the last disconnect once the terminal has no connection left.
        if (!_connections.Values.Contains(terminalId)) _lastDisconnect[terminalId] = clock.GetUtcNow();
    }

    /// <summary>
    /// A terminal with a live connection is online. So is one whose last connection dropped less
    /// than 30 seconds ago; at 29 seconds it still reads online, and at 30 it reads offline.
    /// </summary>
    public bool IsOnline(Guid terminalId) =>
        _connections.Values.Contains(terminalId)
        || (_lastDisconnect.TryGetValue(terminalId, out var at) && clock.GetUtcNow() - at < Grace);

    /// <summary>When the last connection went away, or <c>null</c> if it hasn't
    /// since the terminal last connected.</summary>
    public DateTimeOffset? LastDisconnect(Guid terminalId) =>
        _lastDisconnect.TryGetValue(terminalId, out var at) ? at : null;

    /// <summary>
    /// The connection ids a terminal currently holds. Empty when it has none.
    /// </summary>
    public IReadOnlyList<string> ConnectionsOf(Guid terminalId) =>
        [.. _connections.Where(kv => kv.Value == terminalId).Select(kv => kv.Key)];

    /// <summary>
    /// Terminals whose online state changed since the last call, and their new
    /// state.
    /// </summary>
    public IReadOnlyList<(Guid TerminalId, bool Online)> TakeChanges()
    {
        // Ids that were published before are kept in this list, so a terminal whose grace period
        // quietly ran out is still reported once as offline.
        var ids = _connections.Values.Concat(_lastDisconnect.Keys).Concat(_published.Keys).Distinct().ToList();
        var changes = new List<(Guid, bool)>();
        foreach (var id in ids)
        {
            var online = IsOnline(id);
            // A terminal seen for the first time is always reported. After that, it is reported
            // only when its state flips.
            if (!_published.TryGetValue(id, out var was) || was != online)
            {
                _published[id] = online;
                changes.Add((id, online));
            }
        }
        return changes;
    }
}
