using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Updates;
using Jalnovo.Infrastructure;

namespace Jalnovo.Api.Platform;

/// <summary>Starts a verified server installer (the Windows setup bundle) in the background: it stops the
/// service, upgrades it and starts it again, so nothing here waits for it.</summary>
public sealed class BundleInstaller(IOptions<JalnovoOptions> options, IHostEnvironment env) : IUpdateInstaller
{
    public string Platform => (OperatingSystem.IsWindows() ? "windows-" : "linux-")
        + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64");

    public string? CantInstall() => OperatingSystem.IsWindows() ? null : "Updates install only on a Windows server; install them by hand here.";

    public string DownloadFolder => Path.Combine(Path.GetFullPath(options.Value.DataDirectory, env.ContentRootPath), "updates");

    public void Launch(string installer, string version, string sha256, string signature) =>
        Process.Start(new ProcessStartInfo(installer, "-quiet") { UseShellExecute = false });
}
