/*
 * Immutable snapshot of host facts: OS, architecture, disk and memory in kilobytes, tool presence
 * flags, and raw summary text.
 */
namespace ZenraNor.ServerInstaller.Models;

public sealed record PreflightResult(
    string Hostname,
    string UserIdentity,
    string Architecture,
    string OsId,
    string OsVersion,
    long AvailableKilobytes,
    long TotalMemoryKilobytes,
    bool DockerPresent,
    bool ComposePresent,
    bool CaddyPresent,
    bool ZenraNorRootPresent,
    string RawSummary);
