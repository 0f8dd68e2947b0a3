using Jalnovo.Application.Setup;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using IOPath = System.IO.Path;

namespace Jalnovo.Infrastructure.Security;

/// <summary>The setup token (or a reset-admin code) on disk: Jalnovo:SetupTokenFile, else
/// setup-token.txt next to the data folder, where the installer reads it.</summary>
public sealed class SetupTokenFile(IOptions<JalnovoOptions> options, IHostEnvironment env) : ISetupTokenFile
{
    public string Path { get; } = Locate(options.Value, env.ContentRootPath);

    public string? Read() => File.Exists(Path) ? File.ReadAllText(Path).Trim() : null;

    public void Write(string token)
    {
        Directory.CreateDirectory(IOPath.GetDirectoryName(Path)!);
        File.WriteAllText(Path, token + Environment.NewLine);
    }

    public void Delete()
    {
        if (File.Exists(Path)) File.Delete(Path);
    }

    private static string Locate(JalnovoOptions o, string root)
    {
        var data = IOPath.GetFullPath(o.DataDirectory, root).TrimEnd('/', '\\');
        return IOPath.GetFullPath(o.SetupTokenFile ?? IOPath.Combine(IOPath.GetDirectoryName(data) ?? data, "setup-token.txt"), root);
    }
}
