using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Algorithm is the key type token, Fingerprint is "SHA256:" plus unpadded base64 of the key blob,
/// and KnownHostsLine is the raw line that gets persisted.
/// </summary>
public sealed record HostIdentity(string Algorithm, string Fingerprint, string KnownHostsLine);

public static class HostIdentityService
{
    public static string InstallerKnownHostsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraNor", "ServerInstaller", "known_hosts");

    /// <summary>
    /// Returns a key that has not been verified yet; the caller must show the fingerprint and call
    /// Confirm before the key is trusted.
    /// </summary>
    public static async Task<HostIdentity> FetchUntrustedAsync(string hostValue, int port, CancellationToken token)
    {
        var host = R2Configuration.ValidateHost(hostValue);
        var scan = await ProcessRunner.RunAsync(new ProcessStartInfo(OpenSsh.RequireExecutable("ssh-keyscan.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-T", "10", "-p", port.ToString(), "-t", "ed25519,ecdsa,rsa", host }
        }, token);

        // Only the first usable key line is taken, so the algorithm order passed to -t decides
        // which key the user is asked to confirm.
        var keyLine = FirstKey(scan.Output);
        if (keyLine is not null)
        {
            return Parse(keyLine);
        }

        return await FetchWithCompatibleSshAsync(host, port, token, scan.Error);
    }

    // Windows ssh-keyscan can omit RSA keys even when an ordinary SSH client
    // negotiates rsa-sha2-512/256. Probe with SSH itself, then accept only the
    // resulting key line and authenticate with that exact key afterwards.
    private static async Task<HostIdentity> FetchWithCompatibleSshAsync(
        string host,
        int port,
        CancellationToken token,
        string scanError)
    {
        var directory = Path.Combine(
            Path.GetTempPath(),
            "ZenraNor",
            "ServerInstaller",
            "hostkey-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "known_hosts");

        try
        {
            // The probe writes into a fresh per-call known_hosts file, so accept-new can never
            // touch the user's own files and no stale entry can be read back.
            var probe = CreateCompatibleProbe(host, port, temporary);
            var result = await ProcessRunner.RunAsync(probe, token);

            var keyLine = File.Exists(temporary)
                ? FirstKey(await File.ReadAllTextAsync(temporary, token))
                : null;

            if (keyLine is null)
            {
                throw new InvalidOperationException(
                    "Die SSH-Hostidentität konnte nicht abgerufen werden. Der Server muss SSH auf dem angegebenen Port anbieten. Details: "
                    + SecretRedactor.Redact(scanError + Environment.NewLine + result.Error));
            }

            return Parse(keyLine);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the fetch result or the original
            // exception.
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    public static ProcessStartInfo CreateCompatibleProbe(string host, int port, string temporaryKnownHosts)
    {
        var psi = new ProcessStartInfo(OpenSsh.RequireExecutable("ssh.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var argument in new[]
        {
            ("-p", port.ToString()),
            ("-o", "KexAlgorithms=curve25519-sha256,ecdh-sha2-nistp256,diffie-hellman-group14-sha256"),
            ("-o", "HostKeyAlgorithms=ssh-ed25519,ecdsa-sha2-nistp256,rsa-sha2-512,rsa-sha2-256"),
            ("-o", "StrictHostKeyChecking=accept-new"),
            ("-o", "UserKnownHostsFile=\"" + temporaryKnownHosts + "\""),
            ("-o", "GlobalKnownHostsFile=NUL"),
            ("-o", "HashKnownHosts=no"),
            ("-o", "BatchMode=yes"),
            ("-o", "PreferredAuthentications=none"),
            ("-o", "ConnectTimeout=10")
        })
        {
            psi.ArgumentList.Add(argument.Item1);
            psi.ArgumentList.Add(argument.Item2);
        }

        psi.ArgumentList.Add(host);
        psi.ArgumentList.Add("exit");
        return psi;
    }

    /// <summary>
    /// A key line needs at least host, type and base64 fields; comment lines starting with '#' and
    /// status lines are skipped.
    /// </summary>
    private static string? FirstKey(string value)
        => value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(x => !x.StartsWith('#') && x.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3);

    public static HostIdentity Parse(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            throw new InvalidDataException("Ungültige known_hosts-Zeile.");
        }

        byte[] keyBlob;
        try
        {
            keyBlob = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Ungültiger SSH-Public-Key.", ex);
        }

        // The hash covers the decoded key blob, not the base64 text, and trailing '=' padding is
        // trimmed to match the fingerprint format SSH prints.
        var digest = Convert.ToBase64String(SHA256.HashData(keyBlob)).TrimEnd('=');
        return new HostIdentity(parts[1], "SHA256:" + digest, line);
    }

    /// <summary>
    /// Every existing line that shares any host token with the confirmed line is dropped first, so
    /// a host never ends up with an old key kept next to the new one.
    /// </summary>
    public static void Confirm(HostIdentity identity)
    {
        var file = InstallerKnownHostsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        var confirmedHost = identity.KnownHostsLine
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? throw new InvalidDataException("Ungültige known_hosts-Zeile.");

        var hostTokens = confirmedHost
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);

        var lines = (File.Exists(file) ? File.ReadAllLines(file) : [])
            .Where(line => !TargetsConfirmedHost(line, hostTokens))
            .ToList();

        lines.Add(identity.KnownHostsLine);
        // The new content is written to a unique temporary file and then moved over the target, so
        // a failed write cannot leave a partly written known_hosts.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
            File.Move(temporary, file, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; deleting it only matters when
            // the write or the move failed.
            try { File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// Same replacement rule as Confirm, but working on lines in memory; First throws when
    /// confirmedLine has no fields.
    /// </summary>
    public static string[] ReplaceConfirmedHostEntries(IEnumerable<string> existing, string confirmedLine)
    {
        var confirmedHost = confirmedLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
        var tokens = confirmedHost.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        return existing.Where(line => !TargetsConfirmedHost(line, tokens)).Append(confirmedLine).ToArray();
    }

    private static bool TargetsConfirmedHost(string line, HashSet<string> confirmedTokens)
    {
        var hosts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // Matching is ordinal and per token, so "host" and "[host]:2222" count as different
        // entries.
        return hosts is not null && hosts.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(confirmedTokens.Contains);
    }
}
