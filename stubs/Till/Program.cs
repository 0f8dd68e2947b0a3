// STAND-IN: a till (the terminal app on a paired terminal), which isn't here. It shows nothing: it opens the
// server's live-event hub (/api/live) with the terminal's device token, writes every event it gets to the console,
// and answers the server's print(address, bytes) for a USB printer plugged into it by appending the bytes to a file
// named for that printer's address, in the folder given; it answers null when the bytes are kept, else the error.
// Usage: Till <server url> <device token> [folder]   (folder defaults to the working directory)
using Microsoft.AspNetCore.SignalR.Client;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Till <server url> <device token> [folder]");
    return 2;
}

var folder = Path.GetFullPath(args.Length > 2 ? args[2] : ".");
var hub = new HubConnectionBuilder()
    .WithUrl(new Uri(new Uri(args[0]), "/api/live?device=" + Uri.EscapeDataString(args[1])))
    .WithAutomaticReconnect()
    .Build();

hub.On<string, object?>("event", (name, payload) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} event {name} {payload}"));
hub.On<string, byte[], string?>("print", async (address, bytes) =>
{
    // The address is the printer's name on this till; characters a file name can't hold become '_'.
    var file = Path.Combine(folder, string.Concat(address.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".bin");
    try
    {
        Directory.CreateDirectory(folder);
        await using var output = new FileStream(file, FileMode.Append, FileAccess.Write);
        await output.WriteAsync(bytes);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} printed {bytes.Length} bytes on {address} ({file})");
        return null;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
        return $"The till could not print on {address}: {e.Message}";
    }
});
hub.Closed += error =>
{
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} disconnected {error?.Message}");
    return Task.CompletedTask;
};

await hub.StartAsync();
Console.WriteLine($"Till (stand-in) connected to {args[0]}, printing into {folder}; Ctrl+C to stop");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await hub.DisposeAsync();
return 0;
