/*
 * Drives a WiX bootstrapper run: command-line variables go into the engine, then detection,
 * planning and apply run, and progress, status text and the result are reported. Silent runs use a
 * hidden control's handle as the window and an ApplicationContext message loop, and go straight
 * from detection into planning. Interactive runs pass detection to SetupForm and wait for it to
 * call Start. The engine's callbacks feed the Progressed and Status events. Finish records the
 * exit code and then either ends the quiet loop or raises Finished, after which Run quits the
 * engine with that code.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WixToolset.BootstrapperApplicationApi;

namespace QuavaRen
{
    public sealed class JalnovoBootstrapper : BootstrapperApplication
    {
        IEngine _engine;
        IBootstrapperCommand _command;
        /// <summary>
        /// Set only in interactive runs, while _quiet is set only in silent runs; Finish tells the
        /// two modes apart by whether _quiet is null.
        /// </summary>
        SetupForm _form;
        ApplicationContext _quiet;
        Control _marshal;
        /// <summary>
        /// Window handle passed to Apply; both modes assign it before calling Detect, so it is
        /// ready by the time OnPlanComplete runs.
        /// </summary>
        IntPtr _window;
        /// <summary>
        /// Action given to the last Start call; the later plan and execute callbacks read it to
        /// tell a removal from an install.
        /// </summary>
        LaunchAction _planned;

        public int ExitCode { get; private set; }
        public string UpgradingFrom { get; private set; }
        public bool Installed { get; private set; }

        public IEngine Engine => _engine;
        public LaunchAction Action => _command.Action;
        /// <summary>
        /// Display values None, Passive and Embedded run without the form; any other value shows
        /// SetupForm.
        /// </summary>
        public bool Silent => _command.Display == Display.None || _command.Display == Display.Passive || _command.Display == Display.Embedded;

        public event Action<int> Progressed;
        public event Action<string> Status;
        public event Action<int, string> Finished;

        protected override void OnCreate(CreateEventArgs args)
        {
            base.OnCreate(args);
            _engine = args.Engine;
            _command = args.Command;
        }

        protected override void Run()
        {
            // Every name=value pair from the command line becomes an engine variable before
            // detection, so OnDetectComplete can read them through Get.
            foreach (var pair in _command.ParseCommandLine().Variables)
                _engine.SetVariableString(pair.Key, pair.Value, false);

            RunScreens();
            // Reached only after the message loop ends; ExitCode stays 0 if Finish never ran, for
            // example when the form is closed first.
            _engine.Quit(ExitCode);
        }

        void RunScreens()
        {
            if (Silent)
            {
                // A marshal window for the callbacks, and the message loop.
                _quiet = new ApplicationContext();
                _marshal = new Control();
                _marshal.CreateControl();              // a handle exists without a visible window
                _window = _marshal.Handle;
                _engine.Detect();
                Application.Run(_quiet);                // ExitThread when the operation is done
            }
            else
            {
                Application.EnableVisualStyles();
                _form = new SetupForm(this);
                // Detection waits until the form is shown, so its handle exists both for Apply and
                // for the BeginInvoke in OnDetectComplete.
                _form.Shown += (s, e) => { _window = _form.Handle; _engine.Detect(); };
                Application.Run(_form);
            }
        }

        // --- What the screen asks and sets -----------------------------
        public string Get(string name) => _engine.ContainsVariable(name) ? _engine.GetVariableString(name) : "";
        /// <summary>
        /// A null value is stored as an empty string, matching Get, which returns "" for a missing
        /// variable.
        /// </summary>
        public void Set(string name, string value) => _engine.SetVariableString(name, value ?? "", false);
        public void Log(string message) => _engine.Log(LogLevel.Standard, "QuavaRen: " + message);

        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            base.OnDetectRelatedBundle(args);
            // An older copy, found by our UpgradeCode: upgrading keeps its settings.
            if (args.RelationType == RelationType.Upgrade)
                UpgradingFrom = args.Version;
        }

        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            base.OnDetectPackageComplete(args);
            // Installed becomes true only when the JalnovoServer package is detected as Present,
            // and nothing here sets it back to false.
            if (args.PackageId == "JalnovoServer" && args.State == PackageState.Present)
                Installed = true;
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            base.OnDetectComplete(args);
            // Upgrading: keep the port the server was installed on.
            var port = Get("InstalledPort");
            // For example, InstalledPort "8080" combined with a detected upgrade bundle sets PORT
            // to 8080; a fresh install keeps whatever PORT the command line gave.
            if (!string.IsNullOrEmpty(port) && UpgradingFrom != null)
                Set("PORT", port);

            // A picked, existing instance: who the service is asked as.
            if (Get("DB") == "existing" || Get("DB") == "sqlexpress")
                Set("SQLSERVICEACCOUNT", Checks.SqlServiceAccount(Get("SQLINSTANCE")));

            if (Silent)
            {
                // Silent, non-uninstall runs against an existing instance with no SQLUSER and
                // SQLGRANTSYSTEM "1" log GrantSystem's returned text and discard its out value.
                if (_command.Action != LaunchAction.Uninstall && Get("DB") == "existing" && Get("SQLUSER") == "" && Get("SQLGRANTSYSTEM") == "1")
                    Log(Checks.GrantSystem(Get("SQLINSTANCE"), out _));
                // Any action other than Uninstall plans an Install, so a Repair or Modify request
                // from the command line is planned as Install.
                Start(_command.Action == LaunchAction.Uninstall ? LaunchAction.Uninstall : LaunchAction.Install);
            }
            else
                _form.BeginInvoke(new System.Action(_form.Detected));
        }

        // --- The work --------------------------------------------------
        public void Start(LaunchAction action)
        {
            _planned = action;
            Log($"planning {action}");
            // The outcome arrives in OnPlanComplete, which applies the plan or finishes with an
            // error.
            _engine.Plan(action);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            base.OnPlanComplete(args);
            // A negative status is a failing HRESULT, so Apply is skipped.
            if (args.Status < 0)
            {
                Finish(args.Status, "The installer couldn't plan the " + (_planned == LaunchAction.Uninstall ? "removal." : "install."));
                return;
            }
            try
            {
                // Apply returns without waiting for the work to finish; the result comes back
                // through OnApplyComplete.
                _engine.Apply(_window);
            }
            catch (COMException ex)   // the engine can refuse to start (already running, reboot pending)
            {
                Log("apply failed to start: " + ex.Message);
                Finish(ex.HResult, FailureText(ex.HResult));
            }
        }

        // Removing: the SQL Server package is left in place.
        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            base.OnPlanPackageBegin(args);
            if (args.PackageId == "SqlExpress" && _planned == LaunchAction.Uninstall)
                args.State = RequestState.None;
        }

        protected override void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args)
        {
            base.OnCacheAcquireResolving(args);
            Status?.Invoke("Preparing " + args.PackageOrContainerId + "…");
        }

        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            base.OnExecutePackageBegin(args);
            Status?.Invoke(args.PackageId == "SqlExpress"
                ? "Installing SQL Server 2022 Express (this takes a few minutes)…"
                : _planned == LaunchAction.Uninstall ? "Removing Jalnovo POS Server…"
                : "Installing Jalnovo POS Server: database, service and first start…");
        }

        // Windows Installer action start messages: the text after the first '.' is shown.
        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
        {
            base.OnExecuteMsiMessage(args);
            if (args.MessageType == InstallMessage.ActionStart && !string.IsNullOrEmpty(args.Message))
            {
                // Splitting at the first '.' turns "Name. Copying files" into "Copying files"; a
                // message with no '.' yields null and shows nothing.
                var text = args.Message.Split(new[] { '.' }, 2).Skip(1).FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(text))
                    Status?.Invoke(text);
            }
        }

        protected override void OnProgress(ProgressEventArgs args)
        {
            base.OnProgress(args);
            Progressed?.Invoke(args.OverallPercentage);
        }

        protected override void OnError(ErrorEventArgs args)
        {
            base.OnError(args);
            Log($"error {args.ErrorCode} in {args.PackageId}: {args.ErrorMessage}");
            // Errors with an empty message are only logged and do not change the status text.
            if (!string.IsNullOrEmpty(args.ErrorMessage))
                Status?.Invoke(args.ErrorMessage);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            base.OnApplyComplete(args);
            // On success the message is null, so Finish logs nothing extra and Finished receives
            // null.
            Finish(args.Status, args.Status >= 0 ? null : FailureText(args.Status));
        }

        static string FailureText(int status)
            => status == unchecked((int)0x800704C7)    // ERROR_CANCELLED
                ? "The install was cancelled. Nothing was changed."
                : $"The install didn't finish (0x{status:X8}). Anything it changed was put back. "
                  + "The log is in %TEMP% (Jalnovo_POS_Server_*.log), and the server's own in C:\\ProgramData\\Jalnovo POS\\logs.";

        void Finish(int status, string message)
        {
            ExitCode = status;
            // The failure text also goes to the engine's log, the only place an unattended run shows it.
            if (message != null) Log(message);
            // In silent mode, ExitThread is posted to the marshal control's thread; that ends
            // Application.Run, and Run then calls Quit with ExitCode.
            if (_quiet != null)
                _marshal.BeginInvoke(new System.Action(_quiet.ExitThread));
            else
                Finished?.Invoke(status, message);
        }
    }
}
