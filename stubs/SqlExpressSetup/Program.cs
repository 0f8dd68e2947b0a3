// STAND-IN: SQL Server Express's own setup program (SQLEXPR_x64_ENU.exe), which can't run here.
// It installs nothing. It reads the unattended-setup switches it is given, says what it was asked
// to install, and exits with a code: 0 for an install it could have carried out, otherwise the
// non-zero code of a refused command line. Jalnovo.SqlSetup starts it as it would start the real one.
using System;
using System.Collections.Generic;

namespace SqlExpressSetup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                if (!arg.StartsWith("/")) continue;
                int eq = arg.IndexOf('=');
                switches[eq < 0 ? arg.Substring(1) : arg.Substring(1, eq - 1)] = eq < 0 ? "" : arg.Substring(eq + 1);
            }

            string action, instance, features;
            switches.TryGetValue("ACTION", out action);
            switches.TryGetValue("INSTANCENAME", out instance);
            switches.TryGetValue("FEATURES", out features);
            Console.WriteLine("SQL Server Express setup (stand-in): ACTION=" + action + " FEATURES=" + features +
                              " INSTANCENAME=" + instance);

            if (!string.Equals(action, "Install", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Only /ACTION=Install is handled.");
                return 1;
            }
            if (!switches.ContainsKey("IACCEPTSQLSERVERLICENSETERMS"))
            {
                Console.Error.WriteLine("The licence terms must be accepted with /IACCEPTSQLSERVERLICENSETERMS.");
                return 2;
            }
            if (string.IsNullOrEmpty(instance))
            {
                Console.Error.WriteLine("No /INSTANCENAME was given.");
                return 3;
            }
            Console.WriteLine("Would install the " + features + " feature(s) as the instance " + instance + ".");
            return 0;
        }
    }
}
