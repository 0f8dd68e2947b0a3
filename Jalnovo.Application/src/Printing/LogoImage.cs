using Jalnovo.Domain.Devices;

namespace Jalnovo.Application.Printing;

/// <summary>
/// A logo ready to print, kept as a bitmap and as the PNG the app serves back to the
/// tablet.
/// </summary>
/// <remarks>
/// Once the printer needs a monochrome GS v 0 bitmap, the original bytes and content
/// type are gone. The PNG stored beside the bitmap is what later becomes this value.
/// </remarks>
/// <param name="ContentType">MIME type of the image as it was uploaded, JPEG or PNG.</param>
/// <param name="WebPng">The logo as the tablet can display it.</param>
public sealed record LogoImage(string ContentType, byte[] WebPng);
