/*
 * Turns the business's configured logo file into a 1-bit bitmap scaled to a printer's dot width.
 * Results are cached per file and width in a static dictionary shared by every instance. GetLogo
 * reads the logo file id from the first settings row, then loads, decodes and converts the file on
 * a cache miss. Forget clears the cache so a changed logo is read again.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Files;
using Jalnovo.Application.Printing;

namespace Jalnovo.Infrastructure.Printing;

public sealed class SkiaLogoProvider : ILogoProvider
{
    private static readonly ConcurrentDictionary<(Guid FileId, int MaxWidth), MonoBitmap?> Cache = new();

    private readonly IJalnovoDb _db;
    private readonly IFileStorage _files;
    private readonly ILogger<SkiaLogoProvider> _log;

    /// Tallest the logo may print, so a tall logo can't push the receipt (and the drawer kick) down.
    private const int MaxHeightDots = 200;

    public SkiaLogoProvider(IJalnovoDb db, IFileStorage files, ILogger<SkiaLogoProvider> log)
    {
        _db = db;
        _files = files;
        _log = log;
    }

    public async Task<MonoBitmap?> GetLogo(int maxWidthDots, CancellationToken ct = default)
    {
        var fileId = await _db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).Select(s => s.LogoFileId)
            .FirstOrDefaultAsync(ct);
        if (fileId is not { } id) return null;

        // Null results are cached too, so a missing or unreadable file is not retried until Forget
        // runs.
        return Cache.GetOrAdd((id, maxWidthDots), key => Load(key.FileId, key.MaxWidth));
    }

    public static void Forget() => Cache.Clear();

    private MonoBitmap? Load(Guid fileId, int maxWidth)
    {
        using var stream = _files.Open(fileId);
        if (stream is null) return null;
        try
        {
            using var decoded = SKBitmap.Decode(stream);
            return decoded is null ? null : ToMono(decoded, maxWidth, MaxHeightDots);
        }
        catch (Exception ex)
        {
            // A corrupt or unsupported file should not block printing.
            _log.LogWarning(ex, "Could not read logo {FileId}; printing without it", fileId);
            return null;
        }
    }

    public static MonoBitmap ToMono(SKBitmap source, int maxWidth, int maxHeight)
    {
        // Scale never exceeds 1, so small logos are not enlarged. An 800×400 logo limited to 384
        // dots wide and 200 high gets min(0.48, 0.5) = 0.48 and becomes 384×192.
        var scale = Math.Min(1, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
        var width = Math.Max(1, (int)(source.Width * scale));
        var height = Math.Max(1, (int)(source.Height * scale));

        // Smooth filtering so a scaled logo keeps its edges.
        using var resized = source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)) ?? source;

        // Rows round up to whole bytes: 384 dots need 48 bytes and 385 need 49.
        var bytesPerRow = (width + 7) / 8;
        var data = new byte[bytesPerRow * height];

        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var pixel = resized.GetPixel(x, y);

            // Colour or greyscale both reduce to one brightness; alpha does not survive in 1bpp.
            var luma = 0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue;
            // Blends the pixel over white paper by its alpha: a fully transparent pixel comes out
            // 255 (left blank) and opaque black comes out 0 (printed).
            var onPaper = luma * pixel.Alpha / 255 + (255 - pixel.Alpha);

            if (!(onPaper < 128)) continue;
            data[y * bytesPerRow + (x / 8)] |= (byte)(0x80 >> (x % 8));
        }

        return new MonoBitmap(width, height, data);
    }
}
