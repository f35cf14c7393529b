using System.Security.Cryptography;
using System.Text;
using Companion.Agent;
using Companion.Core;

namespace WaffleMeter.Stats;

/// <summary>
/// Keeps this installation's identity and its device token under the program's state folder. A
/// token is replaced only while the stored one is still the one the caller expects.
/// </summary>
public sealed class ProjectReportSync
{
    private readonly string _folder;
    private readonly object _gate = new();

    public ProjectReportSync(string stateFolder)
    {
        _folder = Path.GetFullPath(stateFolder);
        Directory.CreateDirectory(_folder);
    }

    public event Action? BindingCompleted;

    private string TokenPath => Path.Combine(_folder, "device-token.json");
    private string InstallIdPath => Path.Combine(_folder, "install-id");

    public DeviceToken? ActivationToken
    {
        get { lock (_gate) return File.Exists(TokenPath) ? ContractJson.Deserialize<DeviceToken>(File.ReadAllText(TokenPath, Encoding.UTF8), 4096) : null; }
    }

    /// <summary>
    /// A null replacement keeps the stored token. The commit runs after the token is written and
    /// inside the same lock; false means the binding changed and nothing was written.
    /// </summary>
    public bool TrySaveActivationToken(DeviceToken? replacement, DeviceToken? expected, Action? commit)
    {
        bool bound;
        lock (_gate)
        {
            if (ActivationToken != expected) return false;
            bound = replacement is not null && replacement != expected;
            if (bound) Write(TokenPath, ContractJson.Serialize(replacement));
            commit?.Invoke();
        }
        if (bound) BindingCompleted?.Invoke();
        return true;
    }

    /// <summary>64 lowercase hex characters, made once and kept.</summary>
    public string GetInstallId()
    {
        lock (_gate)
        {
            if (File.Exists(InstallIdPath))
            {
                var kept = File.ReadAllText(InstallIdPath, Encoding.ASCII).Trim();
                if (kept.Length == 64 && kept.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))) return kept;
            }
            var created = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            Write(InstallIdPath, created);
            return created;
        }
    }

    private static void Write(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
