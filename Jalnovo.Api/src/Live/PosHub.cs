using Microsoft.AspNetCore.SignalR;
using Jalnovo.Api.Auth;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Terminals;

namespace Jalnovo.Api.Live;

/// <summary>
/// The live channel every screen keeps open: tills (by their device token), tablets and the admin site.
/// Events go out to all as <c>event(name, payload)</c>; a till also takes print jobs for the USB printers
/// plugged into it. Its connections are what <see cref="TerminalPresence"/> counts as online.
/// </summary>
public sealed class PosHub(TerminalPresence presence) : Hub
{
    public const string Path = "/api/live";

    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var device = http?.Items[CurrentSession.DeviceKey] as DeviceTerminal;
        // Only a paired terminal or a signed-in user may listen.
        if (device is null && SessionClaims.User(Context.User ?? new()) is null)
        {
            Context.Abort();
            return;
        }
        if (device is not null) presence.Connected(device.TerminalId, Context.ConnectionId);
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        presence.Disconnected(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}

/// <summary>Publishes to every connected screen.</summary>
public sealed class HubEvents(IHubContext<PosHub> hub) : IPosEvents
{
    public Task Publish(string name, object payload, CancellationToken ct = default) =>
        hub.Clients.All.SendAsync("event", name, payload, ct);
}

/// <summary>Sends a job's bytes to a USB printer on a till, and waits for the till to say it printed.</summary>
public sealed class HubPrintChannel(IHubContext<PosHub> hub, TerminalPresence presence) : ITerminalPrintChannel
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public async Task Print(Guid terminalId, string address, byte[] content, CancellationToken ct)
    {
        var connection = presence.ConnectionsOf(terminalId).LastOrDefault()
            ?? throw new PrinterTransportException("The terminal this printer is plugged into is offline.");
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(Timeout);
        string? error;
        try
        {
            error = await hub.Clients.Client(connection).InvokeAsync<string?>("print", address, content, wait.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or HubException)
        {
            throw new PrinterTransportException("The terminal didn't confirm the print.", e);
        }
        if (!string.IsNullOrEmpty(error)) throw new PrinterTransportException(error);
    }
}
