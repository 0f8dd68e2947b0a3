namespace Jalnovo.Application.Settings;

/// <summary>The raw bytes of a business logo to store.</summary>
public sealed record LogoUpload(string FileName, string ContentType, long Length, Stream Content);
