using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

public static class OpenSsh
{
    public static string RequireExecutable(string name)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", name);
        return File.Exists(path) ? path : throw new FileNotFoundException("Windows OpenSSH Client ist nicht installiert (" + name + " fehlt).", path);
    }

    public static ProcessStartInfo CreateSsh(ConnectionInput connection, params string[] remoteArguments)
    {
        // ssh takes the port with -p, scp with -P.
        var psi = Base(RequireExecutable("ssh.exe"), connection, "-p");
        psi.ArgumentList.Add($"{connection.User}@{connection.Host}");
        foreach (var argument in remoteArguments)
        {
            psi.ArgumentList.Add(argument);
        }
        return psi;
    }

    public static ProcessStartInfo CreateScp(ConnectionInput connection, string localPath, string remotePath)
    {
        var psi = Base(RequireExecutable("scp.exe"), connection, "-P");
        psi.ArgumentList.Add(localPath);
        psi.ArgumentList.Add($"{connection.User}@{connection.Host}:{remotePath}");
        return psi;
    }

    private static ProcessStartInfo Base(string executable, ConnectionInput connection, string portOption)
    {
        // ssh is pointed at a staged copy of the key, not at the path the user chose. The
        // known_hosts path is quoted because ssh splits that option's value on whitespace.
        var stagedKey = PrivateKeyStagingService.GetOrCreate(connection.PrivateKeyPath);
        return new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-i", stagedKey, portOption, connection.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-o", "IdentitiesOnly=yes", "-o", "StrictHostKeyChecking=yes", "-o", "UserKnownHostsFile=\"" + connection.KnownHostsPath + "\"", "-o", "BatchMode=yes", "-o", "ConnectTimeout=10" }
        };
    }

    public static void ValidatePrivateKey(string path)
    {
        if (!File.Exists(path))
        {
            throw new ArgumentException("Die private SSH-Schlüsseldatei wurde nicht gefunden.");
        }

        string firstLine;
        using (var reader = new StreamReader(path))
        {
            firstLine = reader.ReadLine() ?? string.Empty;
        }

        // PuTTY keys are recognised by the .ppk extension or by the header, and an export hint is
        // shown.
        if (Path.GetExtension(path).Equals(".ppk", StringComparison.OrdinalIgnoreCase)
            || firstLine.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
        {
            throw new NotSupportedException("Die ausgewählte Datei ist ein PuTTY-PPK-Schlüssel. Exportieren Sie sie in PuTTYgen über Conversions → Export OpenSSH key und wählen Sie anschließend die exportierte Datei aus.");
        }

        // Only the first line is checked, for a PEM-style "PRIVATE KEY" header; the rest of the
        // file is not parsed.
        if (!firstLine.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Die ausgewählte Datei ist kein erkennbarer privater OpenSSH-/PEM-Schlüssel.");
        }
    }
}
