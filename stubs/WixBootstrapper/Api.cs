// STAND-IN: the managed bootstrapper application API of the WiX Burn engine (WixToolset.BootstrapperApplicationApi),
// which only runs inside a Windows bundle. It holds only the members QuavaRen calls: the host that starts the
// bootstrapper application, its base class with the callbacks it overrides, the engine and command interfaces,
// and the event arguments and values those use. The engine behind them is Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class ManagedBootstrapperApplication
    {
        /// <summary>Hands the application its engine and command line, then runs it on its own STA thread
        /// and returns when it does. Callbacks come from the engine's thread.</summary>
        public static void Run(BootstrapperApplication application)
        {
            var engine = new Engine(application);
            application.OnCreate(new CreateEventArgs { Engine = engine, Command = new Command(Environment.GetCommandLineArgs().Skip(1).ToArray()) });
            var ui = new Thread(application.Run) { Name = "UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
        }
    }

    public abstract class BootstrapperApplication
    {
        protected internal abstract void Run();
        protected internal virtual void OnCreate(CreateEventArgs args) { }
        protected internal virtual void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args) { }
        protected internal virtual void OnDetectPackageComplete(DetectPackageCompleteEventArgs args) { }
        protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) { }
        protected internal virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs args) { }
        protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) { }
        protected internal virtual void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args) { }
        protected internal virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) { }
        protected internal virtual void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) { }
        protected internal virtual void OnProgress(ProgressEventArgs args) { }
        protected internal virtual void OnError(ErrorEventArgs args) { }
        protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }
    }

    public interface IEngine
    {
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
        void SetVariableString(string name, string value, bool formatted);
        string GetVariableString(string name);
        bool ContainsVariable(string name);
        void Log(LogLevel level, string message);
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        CommandLine ParseCommandLine();
    }

    /// <summary>The NAME=value pairs of the command line.</summary>
    public sealed class CommandLine
    {
        public KeyValuePair<string, string>[] Variables { get; internal set; }
    }

    public enum LaunchAction { Install, Uninstall }
    public enum Display { Full, None, Passive, Embedded }
    public enum LogLevel { Standard }
    public enum RelationType { Upgrade }
    public enum PackageState { Absent, Present }
    public enum RequestState { None, Absent, Present }
    public enum InstallMessage { ActionStart = 0x08000000 }

    public class CreateEventArgs { public IEngine Engine { get; internal set; } public IBootstrapperCommand Command { get; internal set; } }
    public class DetectRelatedBundleEventArgs { public RelationType RelationType { get; internal set; } public string Version { get; internal set; } }
    public class DetectPackageCompleteEventArgs { public string PackageId { get; internal set; } public PackageState State { get; internal set; } }
    public class DetectCompleteEventArgs { }
    public class PlanPackageBeginEventArgs { public string PackageId { get; internal set; } public RequestState State { get; set; } }
    public class PlanCompleteEventArgs { public int Status { get; internal set; } }
    public class CacheAcquireResolvingEventArgs { public string PackageOrContainerId { get; internal set; } }
    public class ExecutePackageBeginEventArgs { public string PackageId { get; internal set; } }
    public class ExecuteMsiMessageEventArgs { public InstallMessage MessageType { get; internal set; } public string Message { get; internal set; } }
    public class ProgressEventArgs { public int OverallPercentage { get; internal set; } }
    public class ErrorEventArgs { public int ErrorCode { get; internal set; } public string PackageId { get; internal set; } public string ErrorMessage { get; internal set; } }
    public class ApplyCompleteEventArgs { public int Status { get; internal set; } }
}
