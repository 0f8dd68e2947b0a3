/*
 * Runs the custom bootstrapper through the WiX managed API, returns its exit code, and appends any
 * exception to a text file in the temp folder.
 */
namespace QuavaRen
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using WixToolset.BootstrapperApplicationApi;

    static class Program
    {
        static readonly string ErrorFile = Path.Combine(
            Path.GetTempPath(), "QuavaRen-error.txt");

        static int Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                File.AppendAllText(ErrorFile,
                    "Unhandled: " + e.ExceptionObject + Environment.NewLine);
            try
            {
                return Start();
            }
            catch (Exception e)
            {
                File.AppendAllText(ErrorFile, e + Environment.NewLine);
                // A caught exception makes the process exit with 1.
                return 1;
            }
        }

        /// <summary>
        /// NoInlining keeps Start a separate method, so the WiX types it uses load when it is
        /// called inside Main's try, not when Main is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Start()
        {
            var b = new JalnovoBootstrapper();
            ManagedBootstrapperApplication.Run(b);
            return b.ExitCode;
        }
    }
}
