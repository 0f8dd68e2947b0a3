// STAND-IN: a network receipt printer (ESC/POS over raw TCP, port 9100), which isn't here. It prints
// nothing: it listens on 127.0.0.1 at the port given and appends every byte it receives to a file,
// one connection after another, as a printer takes one job per connection.
// Usage: ReceiptPrinter <port> [file]   (file defaults to receipt-printer-<port>.bin)
using System.Net;
using System.Net.Sockets;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: ReceiptPrinter <port> [file]");
    return 2;
}

var file = args.Length > 1 ? args[1] : $"receipt-printer-{port}.bin";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Receipt printer (stand-in) on 127.0.0.1:{port}, keeping what it receives in {Path.GetFullPath(file)}");

while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    await using var output = new FileStream(file, FileMode.Append, FileAccess.Write);
    await client.GetStream().CopyToAsync(output);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} job of {output.Length} bytes total in the file");
}
