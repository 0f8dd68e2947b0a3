namespace Jalnovo.Application.Backups;

/// <summary>
/// When the system copies itself, where those copies are kept, and whether they are protected.
/// </summary>
public sealed record BackupSettingsDto(string Time, string? CopyFolder, bool Encrypt, bool HasPassword, string? SecondTime = null);

/// <summary>
/// Unlike the DTO, this carries the password itself; the DTO only says whether one is set.
/// </summary>
public sealed record SaveBackupSettingsRequest(string Time, string? CopyFolder, bool Encrypt, string Password, string? SecondTime = null);
