using Microsoft.Extensions.Options;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Infrastructure.Printing;

/// <summary>
/// For development: each job's bytes become a file in <see cref="PrintingOptions.OutputDirectory"/>.
/// It serves any printer: the File printers, and every printer when Jalnovo:Printing:Transport is File.
/// </summary>
public sealed class FilePrinterTransport(IOptions<JalnovoOptions> options) : IPrinterTransport
{
    public PrinterConnection? Mode => null;

    public async Task Send(Printer printer, PrintJob job, CancellationToken ct)
    {
        var folder = options.Value.Printing.OutputDirectory;
        try
        {
            Directory.CreateDirectory(folder);
            // Named by time, kind and id, so the folder lists the jobs in the order they were queued.
            var path = Path.Combine(folder, $"{job.CreatedAt:yyyyMMdd-HHmmss-fff}-{job.Kind}-{job.Id:N}.bin");
            await File.WriteAllBytesAsync(path, job.Content, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PrinterTransportException($"Could not write the job to {folder}: {ex.Message}", ex);
        }
    }
}
