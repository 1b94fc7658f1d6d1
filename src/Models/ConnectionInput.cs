namespace ZenraNor.ServerInstaller.Models;

/// <summary>
/// SSH target of one run: host, port and login, the private key the user chose and the
/// known_hosts file that ssh checks the host key against.
/// </summary>
public sealed record ConnectionInput(string Host, int Port, string User, string PrivateKeyPath, string KnownHostsPath);
