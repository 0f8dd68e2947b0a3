/*
 * Installs SQL Server Express unattended and passes the setup exit code out as the program's own
 * exit code. The flow is: read the options, check the instance name, get an installer path, then
 * run it with fixed install switches. An installer path comes either from --media or from
 * Download, which fetches the web bootstrapper into a temp work folder and runs it in download
 * mode. Bad input returns 2, and web, IO and invalid-operation failures return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Jalnovo.SqlSetup
{
    /// Installs a SQL Server Express instance unattended, downloading the setup media first unless
    /// --media names an installer that is already there.
    internal static class Program
    {
        /// The SQL Server 2022 Express web bootstrapper.
        private const string Bootstrapper =
            "https://go.microsoft.com/fwlink/p/?linkid=2216019&clcid=0x409&culture=en-us&country=us";

        private static int Main(string[] args)
        {
            string instance = Option(args, "--instance") ?? "JALNOVO";
            string media    = Option(args, "--media");
            string work     = Path.Combine(Path.GetTempPath(), "ObvoZo");
            Directory.CreateDirectory(work);

            // An empty value such as --instance "" passes this check, since All is true on an
            // empty string.
            if (!instance.All(ch => Char.IsLetterOrDigit(ch) || ch == '_' || ch == '$'))
            {
                Console.Error.WriteLine("The instance name " + instance + " isn't valid.");
                return 2;
            }

            try
            {
                // A --media value that is missing or whitespace-only triggers the download.
                if (String.IsNullOrWhiteSpace(media)) media = Download(work);
                if (!File.Exists(media))
                {
                    Console.Error.WriteLine("The SQL Server Express installer isn't at " + media + ".");
                    return 2;
                }

                // /QS shows a bar while it works; /QUIET would show nothing at all.
                int code = Run(media,
                    "/QS /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=" + instance +
                    " /SQLSVCACCOUNT=\"NT Service\\MSSQL$" + instance +
                    "\" /SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" \"NT AUTHORITY\\SYSTEM\"" +
                    " /TCPENABLED=1 /NPENABLED=0 /BROWSERSVCSTARTUPTYPE=Disabled /UPDATEENABLED=0" +
                    " /IACCEPTSQLSERVERLICENSETERMS /SUPPRESSPRIVACYSTATEMENTNOTICE");

                Console.WriteLine("SQL Server Express setup finished with " + code + ".");
                return code;
            }
            catch (Exception error) when (error is WebException || error is IOException ||
                                          error is InvalidOperationException)
            {
                // Exceptions of any other type, such as a failed process start, are not caught
                // here and propagate out of Main.
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        private static string Download(string work)
        {
            string bootstrapper = Path.Combine(work, "SQL2022-SSEI-Expr.exe");
            // Sets the protocol process-wide, and it must happen before the WebClient request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient()) client.DownloadFile(Bootstrapper, bootstrapper);

            string media = Path.Combine(work, "media");
            Directory.CreateDirectory(media);
            // Runs the bootstrapper only to fetch Core media into the media folder. A nonzero exit
            // becomes an exception, which Main turns into exit code 1.
            int code = Run(bootstrapper, "/ACTION=Download /MEDIAPATH=\"" + media + "\" /MEDIATYPE=Core /QUIET");
            if (code != 0) throw new InvalidOperationException("Downloading SQL Server Express failed (" + code + ").");

            // Searches subfolders too and takes the first match; no match throws.
            return Directory.GetFiles(media, "SQLEXPR*.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidOperationException("The SQL Server Express download has no installer in it.");
        }

        private static int Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                // Waits with no timeout, so a hung installer blocks this program.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Option(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            // Only the first occurrence counts: for ["--media","x.exe"] it returns "x.exe", and a
            // trailing "--media" gives null.
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }
    }
}
