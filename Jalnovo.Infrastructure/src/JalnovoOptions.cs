namespace Jalnovo.Infrastructure;

/// <summary>
/// Options bound from the <c>Jalnovo</c> section of appsettings.
/// </summary>
public sealed class JalnovoOptions
{
    /// <summary>
    /// Root of the bound keys. The nested options bind from Jalnovo:Printing, Jalnovo:Backups and
    /// Jalnovo:Updates.
    /// </summary>
    public const string Section = "Jalnovo";

    /// <summary>
    /// The connection string's name. It lives in ConnectionStrings, not here,
    /// and is stored protected.
    /// </summary>
    public const string ConnectionStringName = "Jalnovo";

    /// <summary>Where the file log goes.</summary>
    public string? LogDirectory { get; set; }

    /// <summary>Path of the first-boot setup token file.</summary>
    public string? SetupTokenFile { get; set; }

    /// <summary>Where machine.json lives — the machine identity.</summary>
    public string? ConfigDirectory { get; set; }

    /// <summary>Server-wide PIN pepper.</summary>
    public string? PinPepper { get; set; }

    /// <summary>Signing key for pairing tokens.</summary>
    public string? JwtSigningKey { get; set; }

    /// <summary>The machine's data folder.</summary>
    public string DataDirectory { get; set; } = "data";

    /// <summary>Where backup files are kept.</summary>
    public string BackupDirectory { get; set; } = "backups";

    /// <summary>
    /// Initialised so the nested options are never null when their section is absent. Only the keys
    /// present in configuration override the defaults.
    /// </summary>
    public PrintingOptions Printing { get; set; } = new();
    public BackupOptions Backups { get; set; } = new();
    public UpdateOptions Updates { get; set; } = new();
}

/// <summary>
/// Automatic backups.
/// </summary>
public sealed class BackupOptions
{
    /// <summary>Run once a night.</summary>
    public bool Nightly { get; set; } = true;

    /// <summary>
    /// Where pg_dump lives.
    /// </summary>
    public string PgDump { get; set; } = "pg_dump";

    /// <summary>Where pg_restore lives.</summary>
    public string PgRestore { get; set; } = "pg_restore";

    /// <summary>
    /// Where SQL Server keeps its own backup files.
    /// </summary>
    public string? SqlServerFolder { get; set; }

    public string? SqlServerFolderHere { get; set; }
}

/// <summary>
/// Where updates come from.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Default feed address; setting Jalnovo:Updates:FeedUrl replaces it.
    /// </summary>
    public string FeedUrl { get; set; } = "https://updates.vendor.example/jalnovo/updates.json";

    /// <summary>Folder of the terminal update files.</summary>
    public string TerminalFolder { get; set; } = "updates/terminal";
}

/// <summary>
/// How print jobs reach the printers.
/// </summary>
public sealed class PrintingOptions
{
    /// <summary>
    /// This has no initializer, so when configuration leaves it unset it holds the enum's zero
    /// value.
    /// </summary>
    public PrintTransportMode Transport { get; set; }

    /// <summary>Where the file transport writes.</summary>
    public string OutputDirectory { get; set; } = "print-output";

    /// <summary>How long a printer gets to accept the connection and the bytes.</summary>
    public int NetworkTimeoutSeconds { get; set; } = 5;
}
