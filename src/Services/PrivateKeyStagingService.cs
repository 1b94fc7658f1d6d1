using System.Security.AccessControl;
using System.Security.Principal;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Keeps private copies of the chosen SSH keys, so ssh never gets the user's own path. OpenSSH
/// refuses a private key that other users can read, so each copy is readable by the current user
/// alone.
/// </summary>
public static class PrivateKeyStagingService
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, string> Staged = new(StringComparer.Ordinal);
    private static string? _directory;

    /// <summary>
    /// Returns the staged copy of the key, made on the first call for a path in a folder of this
    /// process under the temp path.
    /// </summary>
    public static string GetOrCreate(string privateKeyPath)
    {
        var source = Path.GetFullPath(privateKeyPath);
        lock (Sync)
        {
            if (Staged.TryGetValue(source, out var existing))
            {
                return existing;
            }

            _directory ??= CreateDirectory();
            var target = Path.Combine(_directory, Guid.NewGuid().ToString("N"));
            File.Copy(source, target);
            RestrictToCurrentUser(target);
            Staged[source] = target;
            return target;
        }
    }

    /// <summary>
    /// Deletes the folder with all staged copies and forgets them.
    /// </summary>
    public static void Cleanup()
    {
        lock (Sync)
        {
            if (_directory is not null && Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
            _directory = null;
            Staged.Clear();
        }
    }

    private static string CreateDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ZenraNor", "ServerInstaller", "keys-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return directory;
    }

    private static void RestrictToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }

        // Inherited entries are dropped, so only the rule for the current user remains.
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
