/*
 * Runs QuavaRen.exe under Mono inside xvfb-run. InstallerTests starts the bundle unattended with
 * WIXSTUB_STATE and WIXSTUB_PLANFAIL set, then reads back as key=value pairs the state file in
 * which the engine records what it was asked to do. InstallerCheckTests writes a C# script that
 * calls QuavaRen's Checks, and SetupForm through reflection, runs it with the csharp shell, and
 * compares the printed lines. Each test gets its own temporary folder, which Dispose deletes. Run
 * is shared by both classes and returns the exit code with standard output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Jalnovo.Tests.Installer;

/// <summary>The installer's unattended runs: QuavaRen under Mono (and Xvfb) on the stand-in engine, whose
/// state file says what it was asked to do.</summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Resolved once through Repo.Built, which throws if the solution hasn't been built.
    /// </summary>
    internal static readonly string QuavaRen = Repo.Built("QuavaRen", "QuavaRen.exe");
    private readonly string _dir = Directory.CreateTempSubdirectory("quavaren").FullName;
    private string StateFile => Path.Combine(_dir, "state.txt");

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(null, "5090")]        // a fresh install takes the PORT given
    [InlineData("0.9.0", "6123")]     // an upgrade of an older bundle keeps the port it was installed on
    public void Silent_install_plans_the_packages_and_exits_with_the_engine_result(string? older, string port)
    {
        // In the upgrade case the state already records bundle 0.9.0 installed on port 6123, so
        // 6123 is expected even though PORT=5090 is passed.
        if (older != null) File.WriteAllText(StateFile, $"Bundle={older}\nJalnovoServer=Present\nInstalledPort=6123\n");

        var (code, _, state) = Setup(null, "-quiet", "DB=sqlexpress", @"SQLINSTANCE=.\JALNOVO", "PORT=5090");

        Assert.Equal(0, code);
        Assert.Equal(("Install", "1.0.0", "Present", "Present"), (state["Action"], state["Bundle"], state["JalnovoServer"], state["SqlExpress"]));
        Assert.Equal(port, state["Var.PORT"]);
        // The service account comes from the instance in SQLINSTANCE: .\JALNOVO gives
        // MSSQL$JALNOVO.
        Assert.Equal(@"NT SERVICE\MSSQL$JALNOVO", state["Var.SQLSERVICEACCOUNT"]);
    }

    [Fact]
    public void Silent_uninstall_removes_the_server_and_leaves_SqlExpress_alone()
    {
        File.WriteAllText(StateFile, "Bundle=1.0.0\nJalnovoServer=Present\nSqlExpress=Present\n");

        var (code, _, state) = Setup(null, "-passive", "-uninstall");

        Assert.Equal(0, code);
        // The uninstall asks for no change (None) to SqlExpress, so it stays Present while
        // JalnovoServer becomes Absent.
        Assert.Equal(("Uninstall", "None", "Absent", "Present"), (state["Action"], state["Request.SqlExpress"], state["JalnovoServer"], state["SqlExpress"]));
        // The Bundle entry is removed from the state file altogether.
        Assert.False(state.ContainsKey("Bundle"));
    }

    [Fact]
    public void A_failed_plan_ends_the_run_with_its_code_and_the_failure_text()
    {
        // A plan failure code set through WIXSTUB_PLANFAIL makes the run stop before anything is
        // applied.
        var (code, output, state) = Setup("0x80070643", "-quiet");

        Assert.Equal(0x43, code);     // a Linux exit status keeps the HRESULT's low byte
        Assert.Contains("The installer couldn't plan the install.", output);
        Assert.Contains("exit code 0x80070643", output);
        Assert.Empty(state);          // nothing was applied
    }

    private (int Code, string Out, Dictionary<string, string> State) Setup(string? planFailure, params string[] args)
    {
        // An empty WIXSTUB_PLANFAIL stands for a plan that succeeds.
        var env = new Dictionary<string, string> { ["WIXSTUB_STATE"] = StateFile, ["WIXSTUB_PLANFAIL"] = planFailure ?? "" };
        // Mono opens more than one X connection: a display that resets once the first closes refuses the next.
        var (code, output) = Run(_dir, env, ["xvfb-run", "-a", "-s", "-noreset", "mono", QuavaRen, .. args]);
        // Each line is split at its first '=' only, so a value may itself contain '='. If there is
        // no state file the result is an empty dictionary, and a repeated key would make
        // ToDictionary throw.
        var state = File.Exists(StateFile) ? File.ReadAllLines(StateFile).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]) : [];
        return (code, output, state);
    }

    /// <summary>Runs a program in a folder with the given environment variables.</summary>
    internal static (int Code, string Out) Run(string dir, Dictionary<string, string> env, params string[] command)
    {
        var info = new ProcessStartInfo(command[0]) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument as it is, so values with spaces or backslashes need no
        // quoting.
        foreach (var a in command.Skip(1)) info.ArgumentList.Add(a);
        info.Environment.Remove("MONO_IOMAP");     // as the README runs it: Windows paths stay plain names
        // The given variables are applied last and override any inherited values of the same name.
        foreach (var (name, value) in env) info.Environment[name] = value;
        using var p = Process.Start(info)!;
        // Both streams start reading before the wait, so a full pipe can't block the child.
        // Standard error is read only to drain it and is not returned.
        var output = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        // After 60 s the whole process tree is killed and a TimeoutException carries the command
        // line.
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(string.Join(" ", command)); }
        return (p.ExitCode, output.Result);
    }
}

/// <summary>QuavaRen's Checks, called under Mono through its C# shell.</summary>
public sealed class InstallerCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("quavaren").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string[] Checks(string script)
    {
        // The script file is rewritten on each call with using QuavaRen added before the given
        // text.
        File.WriteAllText(Path.Combine(_dir, "checks.cs"), "using QuavaRen;\n" + script);
        // Standard output is trimmed at the end and split on '\n', so each print call gives one
        // element.
        return InstallerTests.Run(_dir, [], "xvfb-run", "-a", "-s", "-noreset", "csharp", "-r:" + InstallerTests.QuavaRen, "-r:System.Windows.Forms", "checks.cs").Out.TrimEnd().Split('\n');
    }

    [Fact]
    public void Checks_answer_for_this_machine()
    {
        // This listener stays open on every address for the whole test, so its port counts as
        // taken and something answers a TCP connection there.
        using var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        var taken = ((IPEndPoint)busy.LocalEndpoint).Port;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        // This port was free when picked and is released at once, so nothing answers on it.
        var unused = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // On Linux, Checks.Home is a relative path: one folder named C:\ProgramData\Jalnovo POS.
        var home = Directory.CreateDirectory(Path.Combine(_dir, @"C:\ProgramData\Jalnovo POS"));
        // The token is written with a trailing CRLF, and the expected line has none, so SetupToken
        // returns it without the line break.
        File.WriteAllText(Path.Combine(home.FullName, "setup-token.txt"), "K7Q2-9XPM\r\n");

        // The script prints seven check results and then the address list. It then creates the
        // form's engine through its non-public constructor, fills in the PostgreSQL page, passes a
        // connection test on the taken port, changes the port and calls the Next action, and
        // prints whether PGPORT stayed empty and the result label reports no answer.
        var lines = Checks($$"""
            print(Checks.SqlServiceAccount(@"PC\SQLEXPRESS")); print(Checks.SqlServiceAccount("PC"));
            print(Checks.PortFree({{taken}})); print(Checks.PortFree({{unused}}));
            bool ok; print(Checks.TestPostgres("127.0.0.1", {{taken}}, out ok) + " " + ok);
            print(Checks.TestPostgres("127.0.0.1", {{unused}}, out ok) + " " + ok);
            print(Checks.SetupToken()); print(string.Join(" ", Checks.Addresses()));
            var ba = new JalnovoBootstrapper(); var F = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var engine = typeof(JalnovoBootstrapper).BaseType.Assembly.GetType("WixToolset.BootstrapperApplicationApi.Engine");
            typeof(JalnovoBootstrapper).GetField("_engine", F).SetValue(ba, System.Activator.CreateInstance(engine, F, null, new object[] { ba }, null));
            var form = new SetupForm(ba); System.Func<string, object> field = n => typeof(SetupForm).GetField(n, F).GetValue(form);
            typeof(SetupForm).GetMethod("ShowDatabase", F).Invoke(form, null); ((System.Windows.Forms.RadioButton)field("_postgres")).Checked = true;
            ((System.Windows.Forms.TextBox)field("_pgHost")).Text = "127.0.0.1"; ((System.Windows.Forms.TextBox)field("_pgPort")).Text = "{{taken}}";
            typeof(SetupForm).GetMethod("TestConnection", F).Invoke(form, null); ((System.Windows.Forms.TextBox)field("_pgPort")).Text = "{{unused}}";
            ((System.Action)field("_onNext"))(); print(ba.Get("PGPORT") == "" && ((System.Windows.Forms.Label)field("_testResult")).Text.StartsWith("Nothing answers"));
            """);

        // A named instance gives MSSQL$ and its name, while a bare machine name gives the default
        // instance's account, MSSQLSERVER.
        Assert.Equal([@"NT SERVICE\MSSQL$SQLEXPRESS", @"NT SERVICE\MSSQLSERVER", "False", "True",
            $"PostgreSQL answers at 127.0.0.1:{taken}. The user name and password are checked while installing. True",
            $"Nothing answers at 127.0.0.1:{unused}. False", "K7Q2-9XPM"], lines[..7]);
        // The expected addresses are the IPv4, non-loopback unicast addresses of interfaces that
        // are up. They are compared as sets, so order and repeats don't matter.
        var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString());
        Assert.Equal(up.ToHashSet(), lines[7].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet());
        Assert.Equal("True", lines[^1]);     // the port edited after a passed test: Next tests again and stays on the page
    }

    [Fact]
    public void SQL_Server_checks_report_a_failure_when_no_SQL_Server_answers()
    {
        // Run side by side (each waits out its 10 s timeout); the two Windows sign-ins name the instance in two
        // ways, so they don't wait on one connection pool.
        var lines = Checks("""
            bool a = true, b = true; string test = null, grant = null; bool admin = true;
            System.Threading.Tasks.Parallel.Invoke(() => test = Checks.TestSqlServer(@".\SQLEXPRESS", "sa", "pw", out a),
                () => grant = Checks.GrantSystem(@".\SQLEXPRESS", out b), () => admin = Checks.SystemIsSqlAdmin(@"localhost\SQLEXPRESS"));
            print(a + " " + b + " " + admin); print(test.StartsWith("Couldn't connect: ")); print(grant.StartsWith("Couldn't let the installer set up the database ("));
            """);

        // All three checks report failure, and the two messages begin with their fixed failure
        // texts.
        Assert.Equal(["False False False", "True", "True"], lines);
    }
}
