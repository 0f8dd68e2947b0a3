using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Jalnovo.Infrastructure.Security;

/// <summary>
/// The server-wide PIN pepper and the key that signs the server's tokens. Each comes from
/// configuration (Jalnovo:PinPepper, Jalnovo:JwtSigningKey) when set; otherwise it is made once and
/// kept in <see cref="FileName"/> in the config folder, so hashes and issued tokens outlive a restart.
/// </summary>
public sealed class ServerSecrets
{
    public const string FileName = "secrets.json";

    public ServerSecrets(IOptions<JalnovoOptions> options, IHostEnvironment env)
    {
        var o = options.Value;
        var file = Path.Combine(Folder(o, env.ContentRootPath), FileName);
        var kept = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
            : [];
        var made = false;
        string Take(string? configured, string key)
        {
            if (!string.IsNullOrEmpty(configured)) return configured;
            if (kept.TryGetValue(key, out var value) && value.Length > 0) return value;
            made = true;
            return kept[key] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
        PinPepper = Encoding.UTF8.GetBytes(Take(o.PinPepper, nameof(PinPepper)));
        JwtSigningKey = Encoding.UTF8.GetBytes(Take(o.JwtSigningKey, nameof(JwtSigningKey)));
        if (made)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(kept));
        }
    }

    public byte[] PinPepper { get; }

    /// <summary>Signs the session and pairing tokens the server hands out.</summary>
    public byte[] JwtSigningKey { get; }

    /// <summary>Jalnovo:ConfigDirectory, else a "config" folder in the data folder; relative paths are
    /// taken from the content root.</summary>
    public static string Folder(JalnovoOptions o, string contentRoot) =>
        Path.GetFullPath(o.ConfigDirectory ?? Path.Combine(o.DataDirectory, "config"), contentRoot);
}
