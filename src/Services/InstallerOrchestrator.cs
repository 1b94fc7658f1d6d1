using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

public sealed class InstallerOrchestrator
{
    public async Task<PreflightResult> PreflightAsync(ConnectionInput input, CancellationToken cancellationToken)
    {
        // Single SSH round-trip for all target diagnostics, reported as fixed KEY=value lines.
        var probe = OpenSsh.CreateSsh(input,
            "set -eu; printf 'HOST=%s\\n' \"$(hostname)\"; printf 'ID=%s\\n' \"$(id)\"; " +
            "printf 'ARCH=%s\\n' \"$(uname -m)\"; . /etc/os-release; printf 'OS=%s\\nOSVER=%s\\n' \"$ID\" \"$VERSION_ID\"; " +
            "printf 'DISK=%s\\n' \"$(df -Pk /opt 2>/dev/null | awk 'NR==2{print $4}')\"; " +
            "printf 'RAM=%s\\n' \"$(awk '/MemTotal/{print $2}' /proc/meminfo)\"; " +
            "command -v docker >/dev/null && echo DOCKER=1 || echo DOCKER=0; " +
            "{ docker compose version >/dev/null 2>&1 || docker-compose version >/dev/null 2>&1; } && echo COMPOSE=1 || echo COMPOSE=0; " +
            "command -v caddy >/dev/null && echo CADDY=1 || echo CADDY=0; " +
            "test -e /opt/zenranor && echo ZENRANOR=1 || echo ZENRANOR=0");
        var result = await ProcessRunner.RunAsync(probe, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("SSH-Verbindungsprüfung fehlgeschlagen: " + SecretRedactor.Redact(result.Error));
        }

        // Dictionary lookups throw KeyNotFoundException when a key is missing, and duplicate keys
        // make ToDictionary throw.
        var values = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
        var preflight = new PreflightResult(
            values["HOST"], values["ID"], values["ARCH"], values["OS"], values["OSVER"],
            long.Parse(values["DISK"], CultureInfo.InvariantCulture), long.Parse(values["RAM"], CultureInfo.InvariantCulture),
            values["DOCKER"] == "1", values["COMPOSE"] == "1", values["CADDY"] == "1", values["ZENRANOR"] == "1",
            SecretRedactor.Redact(result.Output));
        if (preflight.OsId != "debian" || preflight.OsVersion != "12" || preflight.Architecture != "x86_64")
        {
            throw new NotSupportedException("Dieser Server wird von SVI-01 nicht unterstützt. Erforderlich ist Debian 12 x86_64.");
        }
        // 15 GiB in KiB: 15 * 1024 * 1024 = 15728640, since df and meminfo report in KiB.
        if (preflight.AvailableKilobytes < 15L * 1024 * 1024)
        {
            throw new InvalidOperationException("Nicht genügend Speicherplatz. Mindestens 15 GiB frei erforderlich.");
        }
        // 4 GiB is 4194304 KiB.
        if (preflight.TotalMemoryKilobytes < 4L * 1024 * 1024)
        {
            throw new InvalidOperationException("Nicht genügend Arbeitsspeicher. Mindestens 4 GiB erforderlich.");
        }
        if (preflight.ZenraNorRootPresent)
        {
            throw new InvalidOperationException("Auf diesem Server wurde bereits eine ZenraNor-Installation erkannt. SVI-01 führt keine Fresh Installation durch.");
        }
        return preflight;
    }

    /// <summary>
    /// Returns null when DNS is fine, otherwise a warning text; it never throws for DNS lookup
    /// failures.
    /// </summary>
    public static async Task<string?> CheckDnsAsync(Uri publicUrl, string sshHost)
    {
        IPAddress[] publicAddresses;
        try { publicAddresses = await Dns.GetHostAddressesAsync(publicUrl.Host); }
        catch (SocketException)
        {
            return "Für " + publicUrl.Host + " wurde kein A-/AAAA-DNS-Eintrag gefunden.";
        }
        IPAddress[] serverAddresses;
        try { serverAddresses = await Dns.GetHostAddressesAsync(sshHost); }
        catch (SocketException) { return "Der SSH-Host " + sshHost + " kann für den DNS-Vergleich nicht aufgelöst werden."; }
        if (publicAddresses.Length == 0) { return "Für " + publicUrl.Host + " wurde kein A-/AAAA-DNS-Eintrag gefunden."; }
        // It is enough for one resolved public address to equal one address of the SSH host.
        return publicAddresses.Intersect(serverAddresses).Any() ? null : $"DNS für {publicUrl.Host} zeigt nicht auf den SSH-Zielserver {sshHost}. HTTPS/ACME würde dadurch scheitern.";
    }

    public async Task<ProvisioningResult> InstallAsync(
        InstallationInput input,
        Action<string> progress,
        CancellationToken cancellationToken)
    {
        var result = await RunBootstrapAsync(input, string.Empty, progress, null, cancellationToken);
        if (result.ExitCode != 0)
        {
            // The secret result block is stripped from stdout before the failure message is
            // built.
            throw new InvalidOperationException("Serverinstallation fehlgeschlagen: " + SecretRedactor.Redact(result.Error + Environment.NewLine + ProvisioningResultParser.WithoutSecretResult(result.Output)));
        }
        return ProvisioningResultParser.Parse(result.Output);
    }

    /// <summary>
    /// The install steps that every wizard revision shares: local extract and verify, staging
    /// folder, uploads of archive and manifest, then the bootstrap with extraArguments appended.
    /// Each stdout line of the bootstrap goes to outputLine as it arrives.
    /// </summary>
    internal static async Task<ProcessResult> RunBootstrapAsync(
        InstallationInput input,
        string extraArguments,
        Action<string> progress,
        Action<string>? outputLine,
        CancellationToken cancellationToken)
    {
        var runId = Guid.NewGuid().ToString("N");
        var remote = "/tmp/zenranor-svi-" + runId;
        var local = Path.Combine(Path.GetTempPath(), "ZenraNor", "ServerInstaller", runId);
        // The bundle is extracted and verified locally before anything is uploaded.
        var (archive, manifest, _) = ReleasePayload.ExtractAndVerify(local);
        try
        {
            // mkdir without -p fails if the path already exists, and mode 700 keeps other users
            // out of the staging directory.
            await RequireSuccess(OpenSsh.CreateSsh(input.Connection, "mkdir -m 700 " + remote), cancellationToken, "Temporäres Zielverzeichnis");
            progress("ZenraNor-Release wird übertragen …");
            await RequireSuccess(OpenSsh.CreateScp(input.Connection, archive, remote + "/zenranor-server.tar.gz"), cancellationToken, "Releaseübertragung");
            await RequireSuccess(OpenSsh.CreateScp(input.Connection, manifest, remote + "/zenranor-server-manifest.json"), cancellationToken, "Manifestübertragung");

            // URL and display name are passed as base64 so that quotes or spaces in them cannot
            // break the remote shell command.
            var urlBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(InputValidator.GetCanonicalBaseUrl(input.PublicUrl)));
            var displayNameBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(input.DisplayName));
            // sudo -n fails right away instead of waiting for a password, which BatchMode could
            // not answer.
            var sudo = input.Connection.User == "root" ? string.Empty : "sudo -n ";
            var bootstrapCommand =
                $"set -eu; cd {remote}; tar -xzf zenranor-server.tar.gz deployment/server-installer/zenranor-server-bootstrap.sh; " +
                $"chmod 700 deployment/server-installer/zenranor-server-bootstrap.sh; {sudo}deployment/server-installer/zenranor-server-bootstrap.sh " +
                $"--bundle {remote}/zenranor-server.tar.gz --manifest {remote}/zenranor-server-manifest.json " +
                $"--server-url-b64 {urlBase64} --display-name-b64 {displayNameBase64} --run-id {runId}" + extraArguments;
            progress("Server wird bereitgestellt …");
            var install = OpenSsh.CreateSsh(input.Connection, bootstrapCommand);
            return await ProcessRunner.RunAsync(install, cancellationToken, outputLine);
        }
        finally
        {
            // Only the local copy is deleted here; the remote staging directory is left as it is.
            try { Directory.Delete(local, true); } catch { }
        }
    }

    private static async Task RequireSuccess(ProcessStartInfo info, CancellationToken token, string phase)
    {
        var result = await ProcessRunner.RunAsync(info, token);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(phase + " fehlgeschlagen: " + SecretRedactor.Redact(result.Error));
        }
    }
}
