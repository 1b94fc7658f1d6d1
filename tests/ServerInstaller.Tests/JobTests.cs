using System.Collections.Concurrent;
using ZenraNor.ServerInstaller.Models;
using ZenraNor.ServerInstaller.Services;

namespace ZenraNor.ServerInstaller.Tests;

/// <summary>
/// One test a job of the wizard, through the services as its windows call them, against the
/// fixture's real sshd.
/// </summary>
[Collection("sshd")]
public sealed class JobTests(SshServerFixture ssh)
{
    private static readonly Uri PublicUrl = InputValidator.ValidatePublicUrl("https://zenranor.example/");

    /// <summary>
    /// The connection as R3Window.Connection() builds it.
    /// </summary>
    private ConnectionInput Connection(string? knownHosts = null)
        => new(R2Configuration.ValidateHost("127.0.0.1"), ssh.Port, ssh.User, ssh.PrivateKeyPath, knownHosts ?? HostIdentityService.InstallerKnownHostsPath);

    private string EmptyKnownHosts()
    {
        var path = Path.Combine(ssh.Folder, "empty_known_hosts");
        File.WriteAllText(path, string.Empty);
        return path;
    }

    [Fact]
    public async Task FetchUntrustedAsync_ReturnsTheHostKeyAndItsFingerprint()
    {
        var identity = await HostIdentityService.FetchUntrustedAsync("127.0.0.1", ssh.Port, CancellationToken.None);

        var keygen = SshServerFixture.Run("ssh-keygen", "-lf", ssh.HostKeyPath + ".pub").Split(' ');
        Assert.Equal("ssh-ed25519", identity.Algorithm);
        Assert.Equal(keygen[1], identity.Fingerprint);

        // The fallback probe writes the key into a known_hosts file whose path may hold a space.
        var probeKnownHosts = Path.Combine(ssh.Folder, "probe folder", "known_hosts");
        Directory.CreateDirectory(Path.GetDirectoryName(probeKnownHosts)!);
        await ProcessRunner.RunAsync(HostIdentityService.CreateCompatibleProbe("127.0.0.1", ssh.Port, probeKnownHosts), CancellationToken.None);
        Assert.Equal(identity.Fingerprint, HostIdentityService.Parse(File.ReadAllText(probeKnownHosts).Trim()).Fingerprint);
    }

    [Fact]
    public async Task Confirm_ReplacesOlderLinesForTheHostAndKeepsOthers()
    {
        var identity = await HostIdentityService.FetchUntrustedAsync("127.0.0.1", ssh.Port, CancellationToken.None);
        var hostToken = identity.KnownHostsLine.Split(' ')[0];
        const string other = "other.example ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOther";
        File.WriteAllLines(HostIdentityService.InstallerKnownHostsPath, [hostToken + " ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOld", other]);

        HostIdentityService.Confirm(identity);

        Assert.Equal([other, identity.KnownHostsLine], File.ReadAllLines(HostIdentityService.InstallerKnownHostsPath));
    }

    [Fact]
    public void ValidatePrivateKey_AcceptsAnOpenSshKeyAndRefusesPuttyAndOtherFiles()
    {
        OpenSsh.ValidatePrivateKey(ssh.PrivateKeyPath);

        var ppk = Path.Combine(ssh.Folder, "key.ppk");
        File.WriteAllText(ppk, "PuTTY-User-Key-File-3: ssh-ed25519\n");
        Assert.Contains("PuTTY", Assert.Throws<NotSupportedException>(() => OpenSsh.ValidatePrivateKey(ppk)).Message);

        var text = Path.Combine(ssh.Folder, "notes.txt");
        File.WriteAllText(text, "no key here\n");
        Assert.Contains("kein erkennbarer", Assert.Throws<InvalidDataException>(() => OpenSsh.ValidatePrivateKey(text)).Message);
    }

    [Fact]
    public async Task PreflightAsync_ReportsTheHostsFactsAndFailsOnAnUnknownHostKey()
    {
        var orchestrator = new R2InstallerOrchestrator();

        if (SshServerFixture.Run("uname", "-m").Trim() == "x86_64")
        {
            var preflight = await orchestrator.PreflightAsync(Connection(), CancellationToken.None);

            var memory = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            Assert.Equal(SshServerFixture.Run("hostname").Trim(), preflight.Hostname);
            Assert.Equal(("debian", "12", "x86_64"), (preflight.OsId, preflight.OsVersion, preflight.Architecture));
            Assert.Equal(long.Parse(memory), preflight.TotalMemoryKilobytes);
            Assert.StartsWith("uid=", preflight.UserIdentity);
            Assert.False(preflight.ZenraNorRootPresent);
        }
        else
        {
            var refusal = await Assert.ThrowsAsync<NotSupportedException>(() => orchestrator.PreflightAsync(Connection(), CancellationToken.None));
            Assert.Equal("Dieser Server wird von SVI-01 nicht unterstützt. Erforderlich ist Debian 12 x86_64.", refusal.Message);
        }

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.PreflightAsync(Connection(EmptyKnownHosts()), CancellationToken.None));
        Assert.StartsWith("SSH-Verbindungsprüfung fehlgeschlagen", failure.Message);
    }

    [Fact]
    public async Task CheckDnsAsync_WarnsOnlyWhenThePublicNameMissesTheSshHost()
    {
        var localhost = new Uri("https://localhost/");

        Assert.Null(await R2InstallerOrchestrator.CheckDnsAsync(localhost, "127.0.0.1"));
        Assert.Contains("zeigt nicht auf den SSH-Zielserver", await R2InstallerOrchestrator.CheckDnsAsync(localhost, "127.0.0.2"));
    }

    [Fact]
    public async Task R2InstallAsync_ReturnsTheRegionalResultAndReportsPhasesWithoutTheCodes()
    {
        var progress = new ConcurrentQueue<string>();
        var input = new R2InstallationInput(new InstallationInput(Connection(), PublicUrl, "Leitstelle Süd"), "DE-BY");

        var result = await new R2InstallerOrchestrator().InstallAsync(input, progress.Enqueue, CancellationToken.None);

        var (_, _, sha256) = ReleasePayload.ExtractAndVerify(Path.Combine(ssh.Folder, "payload"));
        Assert.True(result.Success);
        Assert.Equal("https://zenranor.example", result.ServerUrl);
        Assert.Equal("DE-BY", result.RegionCode);
        Assert.Equal(sha256, result.ReleaseSha256);
        Assert.Contains("phase=prerequisites status=started", progress);
        Assert.Contains("phase=acceptance status=completed", progress);
        Assert.DoesNotContain(progress, line => line.Contains(result.BootstrapCode) || line.Contains(result.DeviceCode));
    }

    [Fact]
    public async Task InstallAsync_ReturnsAResultWithAFutureExpiryAndFailsAtTheStagingFolderOnAnUnknownHostKey()
    {
        var orchestrator = new InstallerOrchestrator();

        var result = await orchestrator.InstallAsync(new InstallationInput(Connection(), PublicUrl, "Leitstelle"), _ => { }, CancellationToken.None);

        Assert.True(result.Success);
        Assert.True(result.BootstrapExpiresAt > DateTimeOffset.UtcNow);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            orchestrator.InstallAsync(new InstallationInput(Connection(EmptyKnownHosts()), PublicUrl, "Leitstelle"), _ => { }, CancellationToken.None));
        Assert.StartsWith("Temporäres Zielverzeichnis fehlgeschlagen", failure.Message);
    }

    [Fact]
    public void InstallationLog_WritesAHeaderAndOneRedactedTimestampedLinePerInputLine()
    {
        var log = new InstallationLog();

        log.Start("127.0.0.1", ssh.Port, PublicUrl.AbsoluteUri);
        log.Append("phase=payload status=started\r\nBOOTSTRAP_CODE=abc123secret");

        var lines = log.GetText().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("ZenraNor Server Installer – Installationslog", lines[0]);
        Assert.Contains($"Zielserver: 127.0.0.1:{ssh.Port}", lines);
        Assert.Matches(@"^\[\d{4}-\d\d-\d\dT[^\]]+\] phase=payload status=started$", lines[^2]);
        Assert.EndsWith("] BOOTSTRAP_CODE=[REDIGIERT]", lines[^1]);
        Assert.DoesNotContain("abc123secret", log.GetText());
    }
}
