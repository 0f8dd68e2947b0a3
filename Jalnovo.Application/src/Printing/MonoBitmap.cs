namespace Jalnovo.Application.Printing;

/// <summary>
/// A one-bit image laid out the way the printer's raster command expects it.
/// </summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels, one row per dot line.</param>
/// <param name="Data">The rows, packed eight pixels to a byte.</param>
public sealed record MonoBitmap(int Width, int Height, byte[] Data)
{
    /// <summary>Bytes in one row: the width rounded up to whole bytes.</summary>
    public int BytesPerRow => (Width + 7) / 8;
}
