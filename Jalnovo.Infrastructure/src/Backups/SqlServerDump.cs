using System.Data;
using Microsoft.Data.SqlClient;
using Jalnovo.Domain.Common;

namespace Jalnovo.Infrastructure.Backups;

/// <summary>
/// SQL Server's own belongings – `BACKUP DATABASE … TO DISK` and the
/// `RESTORE … FROM DISK` that reads them back. Everything goes over the SQL Server
/// wire, the way the store's own database does its other work, because on any machine
/// but the same one as the shop's there is no other way in.
/// </summary>
public sealed class SqlServerDump : IDatabaseDump
{
    /// <summary>
    /// SQL Server error number checked below to tell a refused VERIFYONLY apart from any other
    /// failure.
    /// </summary>
    private const int PermissionDenied = 262;
    /// <summary>
    /// The EngineEdition value SQL Server reports for Express, where the backup is written without
    /// COMPRESSION.
    /// </summary>
    private const int ExpressEdition = 4;

    private readonly string _connection;
    private readonly BackupOptions _options;
    private readonly string _defaultFolder;

    public SqlServerDump(string connectionString, BackupOptions options, string defaultFolder)
    {
        _connection = connectionString;
        _options = options;
        _defaultFolder = defaultFolder;
    }

    public string Provider => "SqlServer";
    public string FileName => "jalnovo.bak";

    /// <summary>
    /// The folder as SQL Server names it on its own machine; paths sent in T-SQL are built from
    /// this.
    /// </summary>
    private string FolderForSql => _options.SqlServerFolder ?? _defaultFolder;
    /// <summary>
    /// The same folder as this process reaches it, e.g. a share mapped to the server's disk; falls
    /// back to the SQL-side path, then the default, when no separate one is set.
    /// </summary>
    private string FolderHere => _options.SqlServerFolderHere ?? _options.SqlServerFolder ?? _defaultFolder;

    public async Task Dump(string file, CancellationToken ct)
    {
        // A fresh GUID per call, so two dumps into the shared folder never overwrite each other's
        // file.
        var name = $"jalnovo-{Guid.NewGuid():N}.bak";
        Directory.CreateDirectory(FolderHere);
        string sqlPath = SqlPath(name);
        // The database backed up is whatever the connection string names as its initial catalog.
        string database = new SqlConnectionStringBuilder(_connection).InitialCatalog;

        await using var conn = new SqlConnection(_connection);
        await conn.OpenAsync(ct);
        try
        {
            // Compression is only there on editions that can bring themselves to allow it
            // (not Express), so ask before writing the option.
            string extra = Convert.ToInt32(await Scalar(conn, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)", ct), System.Globalization.CultureInfo.InvariantCulture)
                == ExpressEdition ? "" : ", COMPRESSION";
            // COPY_ONLY keeps this backup out of the server's own backup chain; INIT and FORMAT
            // overwrite anything already at that path.
            await Execute(conn,
                "BACKUP DATABASE " + Quote(database) + " TO DISK = @path WITH CHECKSUM, INIT, FORMAT, COPY_ONLY" + extra, sqlPath, ct);

            // A backup nobody has read is a hope, not a backup.
            try { await Execute(conn, "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM", sqlPath, ct); }
            catch (SqlException e) when (e.Errors.Cast<SqlError>().Any(x => x.Number == PermissionDenied))
            {
                // The backup is on the disk and only SQL Server's own re-reading of it was
                // refused: the account may back up but lacks the permission VERIFYONLY needs.
                throw new InvalidOperationException(
                    "SQL Server made the backup but won't let Jalnovo POS check it: the server's account needs the CREATE ANY DATABASE permission. Run the Jalnovo POS Server installer again (it grants it), or ask whoever looks after this SQL Server to grant it to NT SERVICE\\JalnovoPOSServer. (SQL Server: "
                    + e.Errors.Cast<SqlError>().First(x => x.Number == PermissionDenied).Message + ")");
            }

            // Hands the file over where it can be read: straight off the shared disk when
            // the store shares one, otherwise a stream over the same connection.
            string there = Path.Combine(FolderHere, name);
            // Only a file this process can actually open is moved; a missing or unreadable one
            // goes the slower stream route instead.
            if (Readable(there))
            {
                // File.Move throws if the target already exists, the same as CreateNew in CopyOut.
                File.Move(there, file);
            }
            else
            {
                await CopyOut(conn, sqlPath, file, ct);
                // The server's own file is out of this process's reach, so SQL Server deletes it;
                // a refusal leaves it there, as TryDelete below does.
                try { await Execute(conn, "EXECUTE master.dbo.xp_delete_file 0, @path", sqlPath, ct); }
                catch (SqlException) { }
            }
        }
        finally
        {
            // Runs on success too: after a move nothing is left there, and TryDelete swallows the
            // failures that can bring.
            TryDelete(Path.Combine(FolderHere, name));
        }
    }

    public async Task Restore(string file, CancellationToken ct)
    {
        // The copy goes where SQL Server can see it; RESTORE takes a path, and the file
        // handed in lives in the service's own folder, which the engine sometimes isn't let read.
        var name = $"jalnovo-restore-{Guid.NewGuid():N}.bak";
        Directory.CreateDirectory(FolderHere);
        File.Copy(file, Path.Combine(FolderHere, name));
        string sqlPath = SqlPath(name);

        // The database can't be switched to single-user while this connection sits in it,
        // so the restore runs from `master`, and pooling is switched off so nothing is
        // left hanging onto it afterwards.
        var builder = new SqlConnectionStringBuilder(_connection);
        // Read before the catalog is switched to master below, since that is the name being
        // restored.
        string database = builder.InitialCatalog;
        builder.InitialCatalog = "master";
        builder.Pooling = false;
        // Cleared before opening so pooled connections already sitting in the database don't block
        // single-user mode.
        SqlConnection.ClearAllPools();

        try
        {
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct);

            // RESTORE needs to know what the backup was meant to be called when it puts
            // it down. Asked of the file rather than written into here, so a database
            // that isn't called the same on both sides is restored where it belongs.
            string moves = await Moves(conn, sqlPath, database, ct);
            // DB_ID gives NULL (DBNull over the wire) when no database by that name exists, so a
            // first-time restore skips single-user.
            bool existed = await Scalar(conn, "SELECT DB_ID(" + Literal(database) + ")", ct) is not null and not DBNull;
            if (existed)
            {
                // Pull out the sessions: REPLACE won't do it while anyone is in here.
                await Execute(conn, "ALTER DATABASE " + Quote(database) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE", null, ct);
            }
            try
            {
                // An hour's timeout, double the default the other commands get, since a full
                // restore can run long.
                await Execute(conn,
                    "RESTORE DATABASE " + Quote(database) + " FROM DISK = @path WITH REPLACE, CHECKSUM, RECOVERY" + moves, sqlPath, ct,
                    timeoutSeconds: 3600);
            }
            finally
            {
                // Whatever happens, put it back the way it was found – a dropped restore
                // that left the database in single-user takes the whole site with it.
                bool stillThere = await Scalar(conn, "SELECT DB_ID(" + Literal(database) + ")", CancellationToken.None) is not null and not DBNull;
                // A restore that failed after dropping the database leaves nothing to set back to
                // multi-user.
                if (stillThere)
                {
                    await Execute(conn, "ALTER DATABASE " + Quote(database) + " SET MULTI_USER", null, CancellationToken.None);
                }
            }
        }
        finally
        {
            // Runs even when opening the connection failed, so the copied file never outlives the
            // call.
            TryDelete(Path.Combine(FolderHere, name));
            // What the restore left open would still be holding the database – a pooled
            // connection counts as a person using it – so the next attempt opens fresh.
            SqlConnection.ClearAllPools();
        }
    }

    /// <summary>
    /// Opens and closes at once only to prove read access; other I/O errors still propagate.
    /// </summary>
    private static bool Readable(string path)
    {
        try
        { File.OpenRead(path).Dispose(); return true; }
        catch (Exception e) when (e is UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException)
        { return false; }
    }

    /// <summary>Copies the server's own file back over the connection, when the two can't share a disk.</summary>
    private static async Task CopyOut(SqlConnection conn, string sqlPath, string file, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT BulkColumn FROM OPENROWSET(BULK " + Literal(sqlPath) + ", SINGLE_BLOB) AS b", conn)
        { CommandTimeout = 1800 };
        await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
        // No row means the server produced nothing for the file, so there is nothing to write.
        if (!await reader.ReadAsync(ct))
        {
            throw new DomainException("SQL Server couldn't read its own backup back.", "backup_failed");
        }
        // CreateNew refuses to overwrite an existing target file.
        await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
        await using var input = reader.GetStream(0);
        await input.CopyToAsync(output, ct);
    }

    /// <summary>
    /// The MOVE clauses, with the database's own file names – not the backup's – because
    /// a database doesn't have to be called the same on the other side.
    /// </summary>
    private static async Task<string> Moves(SqlConnection conn, string sqlPath, string database, CancellationToken ct)
    {
        string? dataFolder = await Scalar(conn, "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000))", ct) as string;
        string? logFolder = await Scalar(conn, "SELECT CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))", ct) as string;
        // With no default data folder reported, no MOVE clauses are written at all.
        if (string.IsNullOrEmpty(dataFolder))
        {
            return ""; // SQL Server knows where to put it
        }

        var files = new List<(string Name, string Type)>();
        await using (var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @path", conn))
        {
            cmd.Parameters.AddWithValue("@path", sqlPath);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // LogicalName is the name inside the backup; Type is "L" for log files and other
                // letters for data files.
                files.Add((reader.GetString(reader.GetOrdinal("LogicalName")), reader.GetString(reader.GetOrdinal("Type"))));
            }
        }

        // Separator follows the server's own path style, so a Linux instance gets "/" and Windows
        // "\\".
        string separator = dataFolder.Contains('\\') ? "\\" : "/";
        return string.Concat(files.Select((f, i) =>
        {
            string folder = f.Type == "L" ? logFolder ?? dataFolder : dataFolder;
            // The first file gets .mdf and later data files _i.ndf by list position; for database
            // "shop" the list D,L,D gives shop.mdf, shop_log.ldf, shop_2.ndf.
            string fileName = database + (f.Type == "L" ? "_log.ldf" : i == 0 ? ".mdf" : $"_{i}.ndf");
            return ", MOVE " + Literal(f.Name) + " TO " + Literal(folder.TrimEnd('\\', '/') + separator + fileName);
        }));
    }

    /// <summary>Where the instance sees the file – a path on its own machine, with its separators and its drives.</summary>
    private string SqlPath(string name)
    {
        string folder = FolderForSql;
        // E.g. folder "C:\\bak\\" and name x.bak give "C:\\bak\\x.bak"; "/var/bak" gives
        // "/var/bak/x.bak".
        return folder.TrimEnd('\\', '/') + (folder.Contains('\\') ? "\\" : "/") + name;
    }

    private static async Task<object?> Scalar(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn);
        return await cmd.ExecuteScalarAsync(ct);
    }

    private static async Task Execute(SqlConnection conn, string sql, string? path, CancellationToken ct,
        int timeoutSeconds = 1800)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSeconds };
        if (path is not null)
        {
            cmd.Parameters.AddWithValue("@path", path);
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>A name, bracketed the way BACKUP and RESTORE accept it – with a `]` in it doubled.</summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>A string the way T-SQL spells one: single quotes, doubled inside.</summary>
    private static string Literal(string value) => "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
