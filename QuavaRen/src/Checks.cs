/*
 * Static helpers an installer calls to probe the machine before setup. They test a SQL Server
 * login and report whether it can create databases, and check or grant sysadmin rights for the
 * local system account. They also probe a PostgreSQL port over TCP, check that a local port is
 * free, list IPv4 addresses, read a setup token, work out the SQL Server service account and check
 * internet access. Each method catches its expected failure type and turns it into a message,
 * false or an empty string, and the string-returning ones also set an out flag for callers to
 * test.
 */
namespace QuavaRen
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public static class Checks
    {
        /// <summary>
        /// Folder that SetupToken reads setup-token.txt from.
        /// </summary>
        public const string Home = @"C:\ProgramData\Jalnovo POS";

        private const string SystemLogin = @"NT AUTHORITY\SYSTEM";

        /// <summary>
        /// Connects to master with a 10-second timeout, using Windows authentication when user is
        /// null or empty and SQL authentication otherwise; ok is true only when both the connection
        /// and the query succeed.
        /// </summary>
        public static string TestSqlServer(string instance, string user, string password, out bool ok)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = instance, InitialCatalog = "master", ConnectTimeout = 10,
            };
            if (string.IsNullOrEmpty(user)) b.IntegratedSecurity = true;
            else { b.UserID = user; b.Password = password; }

            try
            {
                using (var conn = new SqlConnection(b.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), " +
                        "CAST(SERVERPROPERTY('Edition') AS nvarchar(100)), " +
                        "IS_SRVROLEMEMBER('sysadmin') + IS_SRVROLEMEMBER('dbcreator')", conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        r.Read();
                        var version = r.GetString(0);
                        var edition = r.GetString(1);
                        // IS_SRVROLEMEMBER gives 1, 0 or NULL, and NULL plus anything is NULL; for
                        // example, sysadmin 0 plus dbcreator 1 gives 1, which counts as able to
                        // create databases, while a NULL sum counts as unable.
                        var canCreate = !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) > 0;
                        ok = true;
                        return "Connected: SQL Server " + version + " (" + edition + ")." +
                            (canCreate ? " Jalnovo POS will use its own database, JalnovoPOS, and never touches " +
                            "the others." : " Note: this login can't create databases; ask for JalnovoPOS to " +
                            "be created first.");
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught here, and its message is shown to the user as the
                // reason.
                ok = false;
                return "Couldn't connect: " + e.Message;
            }
        }

        /// <summary>
        /// Connects as the current Windows user and returns true only when the server reports
        /// exactly 1 for the system login; a NULL result or any SqlException gives false.
        /// </summary>
        public static bool SystemIsSqlAdmin(string instance)
        {
            try
            {
                using (var conn = new SqlConnection(WindowsSignIn(instance)))
                using (var cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin', @login)", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@login", SystemLogin);
                    var v = cmd.ExecuteScalar();
                    // An unknown login yields DBNull rather than an int, so it fails this test.
                    return v is int && (int)v == 1;
                }
            }
            catch (SqlException) { return false; }
        }

        /// Lets the system account set up the database on the instance: creates
        /// a Windows login for NT AUTHORITY\SYSTEM if there is none, then adds it
        /// to the sysadmin server role.
        public static string GrantSystem(string instance, out bool ok)
        {
            try
            {
                // CREATE LOGIN and ALTER SERVER ROLE can't take the name as a parameter, so the
                // script builds each statement with QUOTENAME and runs it through EXEC. Each step
                // is skipped when it is already done, so a second run changes nothing. The current
                // Windows user needs rights to create logins and change server roles.
                using (var conn = new SqlConnection(WindowsSignIn(instance)))
                using (var cmd = new SqlCommand(
                    "IF SUSER_ID(@login) IS NULL BEGIN " +
                    "DECLARE @create nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@login) + N' FROM WINDOWS'; " +
                    "EXEC(@create); END " +
                    "IF IS_SRVROLEMEMBER('sysadmin', @login) = 0 BEGIN " +
                    "DECLARE @add nvarchar(max) = N'ALTER SERVER ROLE sysadmin ADD MEMBER ' + QUOTENAME(@login); " +
                    "EXEC(@add); END", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@login", SystemLogin);
                    cmd.ExecuteNonQuery();
                    ok = true;
                    return "The installer may now set up the Jalnovo POS database on " + instance + ".";
                }
            }
            catch (SqlException e)
            {
                ok = false;
                return "Couldn't let the installer set up the database (" + e.Message + "). " +
                    "Sign in to Windows as a SQL Server administrator, or use a SQL login.";
            }
        }

        /// <summary>
        /// Builds the integrated-security connection string for master, with the same 10-second
        /// timeout as TestSqlServer.
        /// </summary>
        private static string WindowsSignIn(string instance)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = instance, InitialCatalog = "master", IntegratedSecurity = true,
                ConnectTimeout = 10,
            }.ConnectionString;
        }

        /// <summary>
        /// Only checks that a TCP connection opens within 5 seconds; no PostgreSQL handshake and no
        /// credential check happen here.
        /// </summary>
        public static string TestPostgres(string host, int port, out bool ok)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var async = c.BeginConnect(host, port, null, null);
                    // WaitOne returns false when the connect hasn't finished after 5 seconds; a
                    // refused connection finishes the wait but leaves Connected false.
                    ok = async.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) && c.Connected;
                    return ok
                        ? string.Format("PostgreSQL answers at {0}:{1}. The user name and password are checked while installing.", host, port)
                        : string.Format("Nothing answers at {0}:{1}.", host, port);
                }
            }
            catch (SocketException e)
            {
                ok = false;
                return string.Format("Nothing answers at {0}:{1}: {2}", host, port, e.Message);
            }
        }

        /// <summary>
        /// Binds a listener on all IPv4 interfaces at the port and releases it at once; a
        /// SocketException, for example when the address is in use, gives false.
        /// </summary>
        public static bool PortFree(int port)
        {
            try
            {
                var l = new TcpListener(IPAddress.Any, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Returns the distinct IPv4 addresses, as text, of interfaces that are up and not
        /// loopback; the list is empty when there are none.
        /// </summary>
        public static List<string> Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct().ToList();
        }

        public static string SetupToken()
        {
            var tokenFile = Path.Combine(Home, "setup-token.txt");
            // Returns the trimmed file contents, or an empty string when the file is absent or
            // can't be read.
            try { return File.Exists(tokenFile) ? File.ReadAllText(tokenFile).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// Which account the SQL Server engine of this instance runs as: the
        /// default instance runs under "NT SERVICE\MSSQLSERVER", a named instance
        /// under "NT SERVICE\MSSQL$<INSTANCE>".
        public static string SqlServiceAccount(string instance)
        {
            // The text after the first backslash is the instance name; "HOST\SQLEXPRESS" gives NT
            // SERVICE\MSSQL$SQLEXPRESS, while "HOST", "HOST\" and "HOST\mssqlserver" all give the
            // default account.
            var slash = instance.IndexOf('\\');
            var named = slash >= 0 ? instance.Substring(slash + 1) : "";
            return string.IsNullOrEmpty(named) || named.Equals(
                "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? @"NT SERVICE\MSSQLSERVER"
                : @"NT SERVICE\MSSQL$" + named.ToUpperInvariant();
        }

        /// <summary>
        /// Sends a HEAD request with an 8-second timeout and returns true on a success response; a
        /// WebException, which includes an error status, gives false.
        /// </summary>
        public static bool Online()
        {
            try
            {
                var r = (HttpWebRequest)WebRequest.Create("https://go.microsoft.com/fwlink/p/?linkid=2216019");
                r.Method = "HEAD"; r.Timeout = 8000;
                using (r.GetResponse()) return true;
            }
            catch (WebException) { return false; }
        }
    }
}
