namespace Jalnovo.Application.Backups;

/// <summary>Why a backup was taken.</summary>
public enum BackupReason { Manual, Scheduled, BeforeRestore }

/// <summary>Takes, keeps, reads and puts back the database's backups.</summary>
public interface IBackupEngine
{
    IReadOnlyList<BackupRecord> List();
    BackupSettingsDto Settings();
    void SaveSettings(SaveBackupSettingsRequest request);
    Task<BackupRecord> Run(BackupReason reason, CancellationToken ct);

    /// <summary>The file of the backup with this name, or null when there is none.</summary>
    string? PathOf(string name);
    Task<BackupContents> Inspect(string path, string? password, CancellationToken ct);

    /// <summary>Replaces the database with the backup; with <paramref name="backupFirst"/> the current
    /// database is backed up first (<see cref="BackupReason.BeforeRestore"/>).</summary>
    Task Restore(string path, string password, CancellationToken ct, bool backupFirst);
    BackupHealth Health(DateTimeOffset now);
}
