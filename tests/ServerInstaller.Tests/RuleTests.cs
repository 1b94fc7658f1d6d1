using System.Diagnostics;
using ZenraNor.ServerInstaller.Models;
using ZenraNor.ServerInstaller.Services;

namespace ZenraNor.ServerInstaller.Tests;

/// <summary>
/// The rules that the jobs rest on: input checks, redaction, failure summaries, the result block
/// and cancellation.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void ValidateConnection_RefusesEachInvalidField()
    {
        var existing = typeof(RuleTests).Assembly.Location;
        string Refusal(string host, string port, string user, string key, string knownHosts)
            => Assert.Throws<ArgumentException>(() => InputValidator.ValidateConnection(host, port, user, key, knownHosts)).Message;

        Assert.Equal("SSH-Host ist ungültig.", Refusal("-oProxyCommand=sh", "22", "root", existing, existing));
        Assert.Equal("SSH-Host ist ungültig.", Refusal("server.example.", "22", "root", existing, existing));
        Assert.Equal("SSH-Port ist ungültig.", Refusal("server.example", "65536", "root", existing, existing));
        Assert.Equal("SSH-Benutzer ist ungültig.", Refusal("server.example", "22", "Root", existing, existing));
        Assert.Equal("Die private SSH-Schlüsseldatei wurde nicht gefunden.", Refusal("server.example", "22", "root", existing + ".missing", existing));
        Assert.Equal("Die known_hosts-Datei wurde nicht gefunden.", Refusal("server.example", "22", "root", existing, existing + ".missing"));
        Assert.Equal(new ConnectionInput("server.example", 2222, "deploy", existing, existing), InputValidator.ValidateConnection(" server.example ", "2222", " deploy ", existing, existing));
    }

    [Fact]
    public void ValidatePublicUrl_RequiresAnHttpsBaseAddressWithADnsName()
    {
        Assert.Throws<ArgumentException>(() => InputValidator.ValidatePublicUrl("http://zenranor.example/"));
        Assert.Throws<ArgumentException>(() => InputValidator.ValidatePublicUrl("https://zenranor.example/api"));
        Assert.Throws<ArgumentException>(() => InputValidator.ValidatePublicUrl("https://user:pw@zenranor.example/"));
        Assert.Contains("DNS-Name", Assert.Throws<ArgumentException>(() => InputValidator.ValidatePublicUrl("https://192.0.2.10/")).Message);
        Assert.Equal("https://zenranor.example:8443", InputValidator.GetCanonicalBaseUrl(InputValidator.ValidatePublicUrl(" https://zenranor.example:8443/ ")));
    }

    [Fact]
    public void ValidateHost_StripsBracketsAndTrailingDotAndRefusesInvalidNames()
    {
        Assert.Equal("::1", R2Configuration.ValidateHost("[::1]"));
        Assert.Equal("db.example.org", R2Configuration.ValidateHost(" db.example.org. "));
        Assert.Throws<ArgumentException>(() => R2Configuration.ValidateHost("-oProxyCommand.example"));
        Assert.Throws<ArgumentException>(() => R2Configuration.ValidateHost("bad host"));
        Assert.Throws<ArgumentException>(() => R2Configuration.ValidateHost(""));
    }

    [Fact]
    public void Redact_HidesPrivateKeysSettingValuesAndUrlCredentialsOnly()
    {
        var key = "before\n-----BEGIN OPENSSH PRIVATE KEY-----\nb3BlbnNzaC1rZXktdjEAAAAA\n-----END OPENSSH PRIVATE KEY-----\nafter";
        Assert.Equal("before\n[REDIGIERT]\nafter", SecretRedactor.Redact(key));

        Assert.Equal("DB_PASSWORD=[REDIGIERT] user=admin", SecretRedactor.Redact("DB_PASSWORD=hunter2 user=admin"));
        Assert.Equal("Passwort: [REDIGIERT]", SecretRedactor.Redact("Passwort: geheim"));
        Assert.Equal("api_key=[REDIGIERT] Bootstrap-Code: [REDIGIERT] device_code=[REDIGIERT]", SecretRedactor.Redact("api_key=\"a b\" Bootstrap-Code: K7Q2 device_code=X9"));
        Assert.Equal("clone https://[REDIGIERT]@git.example/repo failed", SecretRedactor.Redact("clone https://deploy:s3cret@git.example/repo failed"));

        const string plain = "root@127.0.0.1: Permission denied (publickey). SHA256:abc+/def /opt/zenranor exit 255";
        Assert.Equal(plain, SecretRedactor.Redact(plain));
    }

    [Fact]
    public void Summarize_PrefersTheLastErrorLineThenTheLastFailureThenTheLastLine()
    {
        Assert.Equal("disk full", InstallationFailureFormatter.Summarize("ERROR: network down\nstep failed", "! ERROR: disk full\ndone"));
        Assert.Equal("compose up fehlgeschlagen", InstallationFailureFormatter.Summarize("pull failed", "compose up fehlgeschlagen\nbye"));
        Assert.Equal("last token=[REDIGIERT]", InstallationFailureFormatter.Summarize(null, "first\nlast token=abc\n"));
        Assert.Equal("Unbekannter Remote-Fehler. Installationslog prüfen.", InstallationFailureFormatter.Summarize("", "  \n"));
    }

    private const string ResultBlock = """
        phase=acceptance status=completed
        RESULT_BEGIN
        STATUS=success
        SERVER_URL=https://zenranor.example
        SERVER_INSTANCE_ID=1
        MIGRATION_HEAD=none
        HEALTH=ok
        READINESS=ok
        DISCOVERY=https://zenranor.example/.well-known/zenranor
        DEVICE_CODE=DEV
        BOOTSTRAP_CODE=BOOT
        BOOTSTRAP_EXPIRES_AT=
        OS=Debian
        DOCKER_VERSION=
        COMPOSE_VERSION=
        CADDY_VERSION=
        RELEASE_SHA256=abc
        RELEASE_VERSION=1.0.0
        SOURCE_SNAPSHOT_SHA256=def
        FRESH_STATE=UNINITIALIZED
        MEDIA_PORTAL_FRESH=true
        REGION_CODE=DE-HH
        RESULT_END
        done
        """;

    [Fact]
    public void ResultParser_RemovesTheBlockAndRequiresItsKeys()
    {
        Assert.Equal("phase=acceptance status=completed\ndone", ProvisioningResultParser.WithoutSecretResult(ResultBlock));

        var r2 = ProvisioningResultParser.ParseR2(ResultBlock);
        Assert.Null(r2.BootstrapExpiresAt);
        Assert.Equal(("DE-HH", "BOOT"), (r2.RegionCode, r2.BootstrapCode));
        Assert.Throws<InvalidDataException>(() => ProvisioningResultParser.Parse(ResultBlock));

        var expiring = ProvisioningResultParser.Parse(ResultBlock.Replace("EXPIRES_AT=", "EXPIRES_AT=2030-01-02T03:04:05Z"));
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), expiring.BootstrapExpiresAt);

        Assert.Contains("REGION_CODE", Assert.Throws<InvalidDataException>(() => ProvisioningResultParser.ParseR2(ResultBlock.Replace("REGION_CODE=DE-HH\n", ""))).Message);
        Assert.Throws<InvalidDataException>(() => ProvisioningResultParser.ParseR2(ResultBlock.Replace("RESULT_END", "")));
    }

    [Fact]
    public async Task RunAsync_KillsTheProcessTreeOnCancellation()
    {
        using var cancellation = new CancellationTokenSource();
        var child = 0;
        var run = ProcessRunner.RunAsync(new ProcessStartInfo("sh", ["-c", "sleep 60 >/dev/null 2>&1 & echo $!; wait"]) { RedirectStandardOutput = true, RedirectStandardError = true },
            cancellation.Token, line => { child = int.Parse(line); cancellation.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(SpinWait.SpinUntil(() => !File.Exists($"/proc/{child}/stat") || File.ReadAllText($"/proc/{child}/stat").Contains(") Z "), 5000));
    }
}
