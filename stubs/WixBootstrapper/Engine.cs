// STAND-IN: the WiX Burn engine (burn.exe) running a Jalnovo POS Server bundle of two packages: JalnovoServer (the
// server's MSI) and SqlExpress (SQL Server Express, asked for only when the variable DB is "sqlexpress"). It
// installs nothing. It keeps the engine's variables, detects the packages and an installed bundle from a state
// file, raises the detect, plan and apply callbacks in the engine's order on its own thread, and records in the
// state file what it was asked to do: the action, each package's request and resulting state, and the variables
// handed to the packages (names holding PASSWORD left out). Its log, ending with the exit code and the final
// state, goes to standard output.
// Settings (environment variables):
//   WIXSTUB_STATE     the state file, key=value lines (default: WixBootstrapper-state.txt in the temp folder):
//                     Bundle (installed bundle's version), JalnovoServer and SqlExpress (Present or Absent),
//                     InstalledPort (PORT of the last install), then Action, Request.<package>, Var.<variable>
//   WIXSTUB_VERSION   this bundle's version, WixBundleVersion (default 1.0.0); an installed Bundle of another
//                     version is detected as a related bundle to upgrade
//   WIXSTUB_PLANFAIL  an HRESULT in hex (e.g. 0x80070643): planning ends with it
//   WIXSTUB_DELAY     milliseconds between progress reports (default 0)
// Command line: -quiet, -q, -silent, -s (Display None); -passive, -p (Passive); -embedded (Embedded);
// -uninstall, -u (Action Uninstall); NAME=value sets a variable. A switch may start with '/' instead of '-'.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    internal sealed class Engine : IEngine
    {
        static readonly string[] Packages = { "JalnovoServer", "SqlExpress" };
        readonly BootstrapperApplication _ba;
        readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        readonly Dictionary<string, RequestState> _requests = new Dictionary<string, RequestState>();
        readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        readonly Thread _thread;
        readonly string _stateFile = Setting("WIXSTUB_STATE", Path.Combine(Path.GetTempPath(), "WixBootstrapper-state.txt"));
        Dictionary<string, string> _state;
        LaunchAction _action;

        internal Engine(BootstrapperApplication ba)
        {
            _ba = ba;
            _variables["WixBundleVersion"] = Setting("WIXSTUB_VERSION", "1.0.0");
            _thread = new Thread(() => { foreach (var step in _work.GetConsumingEnumerable()) step(); }) { Name = "Engine", IsBackground = true };
            _thread.Start();
        }

        public void Detect() => _work.Add(() =>
        {
            _state = ReadState();
            if (_state.ContainsKey("InstalledPort")) SetVariableString("InstalledPort", _state["InstalledPort"], false);
            var installed = Value("Bundle");
            if (installed != "" && installed != GetVariableString("WixBundleVersion"))
                _ba.OnDetectRelatedBundle(new DetectRelatedBundleEventArgs { RelationType = RelationType.Upgrade, Version = installed });
            foreach (var id in Packages)
                _ba.OnDetectPackageComplete(new DetectPackageCompleteEventArgs { PackageId = id, State = StateOf(id) });
            Log("detected: " + Describe());
            _ba.OnDetectComplete(new DetectCompleteEventArgs());
        });

        public void Plan(LaunchAction action) => _work.Add(() =>
        {
            _action = action;
            foreach (var id in Packages)
            {
                var args = new PlanPackageBeginEventArgs
                {
                    PackageId = id,
                    State = action == LaunchAction.Uninstall ? RequestState.Absent
                        : id == "SqlExpress" && Variable("DB") != "sqlexpress" ? RequestState.None : RequestState.Present,
                };
                _ba.OnPlanPackageBegin(args);
                _requests[id] = args.State;
            }
            var failure = Setting("WIXSTUB_PLANFAIL", "");
            var status = failure == "" ? 0 : unchecked((int)Convert.ToUInt32(failure, 16));
            Log($"planned {action}: " + string.Join(", ", _requests.Select(r => r.Key + " " + r.Value)) + (status < 0 ? $"; planning failed with 0x{status:X8}" : ""));
            _ba.OnPlanComplete(new PlanCompleteEventArgs { Status = status });
        });

        public void Apply(IntPtr hwndParent) => _work.Add(() =>
        {
            // Asked-for installs run (install, repair or upgrade); asked-for removals run for present packages.
            var run = Packages.Where(id => _requests[id] == RequestState.Present || _requests[id] == RequestState.Absent && StateOf(id) == PackageState.Present).ToList();
            foreach (var id in run.Where(id => _requests[id] == RequestState.Present))
                _ba.OnCacheAcquireResolving(new CacheAcquireResolvingEventArgs { PackageOrContainerId = id });
            var delay = int.Parse(Setting("WIXSTUB_DELAY", "0"));
            for (var i = 0; i < run.Count; i++)
            {
                var id = run[i];
                _ba.OnExecutePackageBegin(new ExecutePackageBeginEventArgs { PackageId = id });
                if (id == "JalnovoServer")      // the MSI package: Windows Installer reports each action it starts
                    _ba.OnExecuteMsiMessage(new ExecuteMsiMessageEventArgs { MessageType = InstallMessage.ActionStart,
                        Message = $"Action {DateTime.Now:HH:mm:ss}: Record. Recording {id} as {_requests[id]} (nothing is installed)" });
                for (var step = 1; step <= 4; step++)
                {
                    Thread.Sleep(delay);
                    _ba.OnProgress(new ProgressEventArgs { OverallPercentage = (i * 4 + step) * 100 / (run.Count * 4) });
                }
                _state[id] = _requests[id].ToString();
            }
            _state.Remove("Bundle");
            _state.Remove("InstalledPort");
            if (_action == LaunchAction.Install)
            {
                _state["Bundle"] = GetVariableString("WixBundleVersion");
                _state["InstalledPort"] = Variable("PORT");
            }
            _state["Action"] = _action.ToString();
            foreach (var r in _requests) _state["Request." + r.Key] = r.Value.ToString();
            foreach (var key in _state.Keys.Where(k => k.StartsWith("Var.")).ToList()) _state.Remove(key);
            lock (_variables)
                foreach (var v in _variables.Where(v => v.Key.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase) < 0))
                    _state["Var." + v.Key] = v.Value;

            var status = 0;
            try
            {
                File.WriteAllLines(_stateFile, _state.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                status = e.HResult;
                _ba.OnError(new ErrorEventArgs { ErrorCode = e.HResult, PackageId = run.LastOrDefault(), ErrorMessage = e.Message });
            }
            Log($"applied {_action}: 0x{status:X8}");
            _ba.OnApplyComplete(new ApplyCompleteEventArgs { Status = status });
        });

        public void Quit(int exitCode)
        {
            _work.Add(() => Log($"exit code 0x{exitCode:X8}; final state: " + (_state == null ? "not detected" : Describe())));
            _work.CompleteAdding();
            _thread.Join();
        }

        public void SetVariableString(string name, string value, bool formatted) { lock (_variables) _variables[name] = value; }
        public string GetVariableString(string name) { lock (_variables) return _variables[name]; }
        public bool ContainsVariable(string name) { lock (_variables) return _variables.ContainsKey(name); }
        public void Log(LogLevel level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level}: {message}");
        void Log(string message) => Log(LogLevel.Standard, "engine: " + message);

        string Variable(string name) => ContainsVariable(name) ? GetVariableString(name) : "";
        string Value(string key) { string v; return _state.TryGetValue(key, out v) ? v : ""; }
        PackageState StateOf(string id) => Value(id) == "Present" ? PackageState.Present : PackageState.Absent;
        string Describe() => "Bundle " + (Value("Bundle") == "" ? "none" : Value("Bundle")) + ", " + string.Join(", ", Packages.Select(id => id + " " + StateOf(id)));

        Dictionary<string, string> ReadState()
        {
            var state = new Dictionary<string, string>();
            if (File.Exists(_stateFile))
                foreach (var line in File.ReadAllLines(_stateFile).Where(l => l.IndexOf('=') > 0))
                    state[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            return state;
        }

        static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    internal sealed class Command : IBootstrapperCommand
    {
        readonly string[] _args;

        internal Command(string[] args)
        {
            _args = args;
            foreach (var s in args.Where(a => a.StartsWith("-") || a.StartsWith("/")).Select(a => a.Substring(1).ToLowerInvariant()))
            {
                if (s == "quiet" || s == "q" || s == "silent" || s == "s") Display = Display.None;
                else if (s == "passive" || s == "p") Display = Display.Passive;
                else if (s == "embedded") Display = Display.Embedded;
                else if (s == "uninstall" || s == "u") Action = LaunchAction.Uninstall;
            }
        }

        public LaunchAction Action { get; }
        public Display Display { get; }

        public CommandLine ParseCommandLine() => new CommandLine
        {
            Variables = _args.Where(a => !a.StartsWith("-") && !a.StartsWith("/") && a.IndexOf('=') > 0)
                .Select(a => new KeyValuePair<string, string>(a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1))).ToArray(),
        };
    }
}
