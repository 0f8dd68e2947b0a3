/*
 * Prepares uploaded logo images and renders printable 1-bit bitmaps back to PNG. Read accepts only
 * JPEG or PNG, shrinks anything over 512 pixels on its longer side and re-encodes it as PNG.
 * Refresh empties the logo provider's shared cache and re-renders both receipt widths, so the next
 * print uses the new file. ToPng unpacks a MonoBitmap into black and white pixels.
 */
using SkiaSharp;
using Jalnovo.Application.Printing;

namespace Jalnovo.Infrastructure.Printing;

public sealed class SkiaLogoImages : ILogoImages
{
    private readonly ILogoProvider _logos;

    public SkiaLogoImages(ILogoProvider logos)
    {
        _logos = logos;
    }
    
    const int WebMaxSize = 512; // cap for stored logo size

    public LogoImage? Read(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // Any other format, or bytes the codec cannot open, gives null; the returned content type
        // names the uploaded format even though the stored bytes are PNG.
        var contentType = codec?.EncodedFormat switch
        {
            SKEncodedImageFormat.Jpeg => "image/jpeg",
            SKEncodedImageFormat.Png => "image/png",
            _ => null
        };
        if (codec is null || contentType is null) return null;

        using var decoded = SKBitmap.Decode(codec);
        if (decoded is null || decoded.Width == 0 || decoded.Height == 0) return null;

        // A 1024×768 upload gets scale 0.5 and is stored as 512×384; a 300×200 upload keeps scale
        // 1 and is copied unchanged.
        var scale = Math.Min(1d, (double)WebMaxSize / Math.Max(decoded.Width, decoded.Height));
        using var sized = scale < 1
            ? decoded.Resize(new SKImageInfo((int)(decoded.Width * scale), (int)(decoded.Height * scale)), new SKSamplingOptions(SKFilterMode.Linear))!
            : decoded.Copy();
        using var image = SKImage.FromBitmap(sized);
        using var stored = image.Encode(SKEncodedImageFormat.Png, 100);
        return new LogoImage(contentType, stored.ToArray());
    }

    public async Task Refresh(CancellationToken ct = default)
    {
        SkiaLogoProvider.Forget();

        // Re-render the two sizes a receipt uses so this upload is what it prints.
        foreach (var width in new[] { ReceiptBuilder.LogoWidthFor(80), ReceiptBuilder.LogoWidthFor(58) })
            await _logos.GetLogo(width, ct);
    }

    public byte[] ToPng(MonoBitmap bitmap)
    {
        using var source = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
        {
            // Bits are packed most significant first, so x = 10 reads byte 1 of the row with mask
            // 0x20.
            var dark = (bitmap.Data[y * bitmap.BytesPerRow + x / 8] & (0x80 >> x % 8)) != 0;
            source.SetPixel(x, y, dark ? SKColors.Black : SKColors.White);
        }

        using var image = SKImage.FromBitmap(source);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
