using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZenraNor.ServerInstaller.Services;

namespace ZenraNor.ServerInstaller.Tests;

/// <summary>
/// Runs Debian's sshd on 127.0.0.1 at a free port for the current user, with its own host key,
/// client key and config in a temp folder; the installer's known_hosts is written under a temp
/// XDG_DATA_HOME whose name holds a space, as a Windows profile folder may, and trusts that host key.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    private readonly Process _sshd;
    private readonly string[] _stagingBefore;

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "serverinstaller-tests-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }
    public string User { get; } = Environment.UserName;
    public string PrivateKeyPath => Path.Combine(Folder, "id_ed25519");
    public string HostKeyPath => Path.Combine(Folder, "host_ed25519");

    public SshServerFixture()
    {
        // .NET maps LocalApplicationData to XDG_DATA_HOME only once that folder exists.
        var dataHome = Path.Combine(Folder, "local data");
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", HostKeyPath);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", PrivateKeyPath);
        File.Copy(PrivateKeyPath + ".pub", Path.Combine(Folder, "authorized_keys"));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var config = Path.Combine(Folder, "sshd_config");
        File.WriteAllLines(config,
        [
            "Port " + Port,
            "ListenAddress 127.0.0.1",
            "HostKey " + HostKeyPath,
            "PidFile " + Path.Combine(Folder, "sshd.pid"),
            "AuthorizedKeysFile " + Path.Combine(Folder, "authorized_keys"),
            "PermitRootLogin prohibit-password",
            "PasswordAuthentication no",
            "StrictModes no",
            "UsePAM no",
            "Subsystem sftp /usr/lib/openssh/sftp-server",
        ]);
        Directory.CreateDirectory("/run/sshd");
        _stagingBefore = Directory.GetDirectories("/tmp", "zenranor-svi-*");
        _sshd = Process.Start("/usr/sbin/sshd", ["-D", "-f", config, "-E", Path.Combine(Folder, "sshd.log")]);
        WaitUntilListening();

        var knownHosts = HostIdentityService.InstallerKnownHostsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(knownHosts)!);
        File.WriteAllText(knownHosts, $"[127.0.0.1]:{Port} " + File.ReadAllText(HostKeyPath + ".pub"));
    }

    /// <summary>
    /// Runs a command to its end and returns its stdout; a non-zero exit fails the test.
    /// </summary>
    public static string Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException(file + " exited with " + process.ExitCode);
    }

    private void WaitUntilListening()
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                if (_sshd.HasExited) break;
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("sshd did not start: " + File.ReadAllText(Path.Combine(Folder, "sshd.log")));
    }

    public void Dispose()
    {
        _sshd.Kill();
        _sshd.WaitForExit();
        PrivateKeyStagingService.Cleanup();
        // The installer leaves its remote staging folders in place; here the remote host is this one.
        foreach (var staging in Directory.GetDirectories("/tmp", "zenranor-svi-*").Except(_stagingBefore))
        {
            Directory.Delete(staging, true);
        }
        Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("sshd")]
public sealed class SshServerCollection : ICollectionFixture<SshServerFixture>;
