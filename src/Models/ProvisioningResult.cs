/*
 * Immutable provisioning outcome: success flag, server identity, health checks, device and
 * bootstrap codes with expiry, plus component versions and release checksum.
 */
namespace ZenraNor.ServerInstaller.Models;

public sealed record ProvisioningResult(
    bool Success,
    string ServerUrl,
    string ServerInstanceId,
    string MigrationHead,
    string Health,
    string Readiness,
    string Discovery,
    string DeviceCode,
    string BootstrapCode,
    DateTimeOffset BootstrapExpiresAt,
    string Os,
    string DockerVersion,
    string ComposeVersion,
    string CaddyVersion,
    string ReleaseSha256);
