/*
 * Sealed positional records hold the installation input, the provisioning result and the handoff
 * report as immutable values, with value equality and with-expressions supplied by the record
 * type.
 */
namespace ZenraNor.ServerInstaller.Models;

public sealed record R2InstallationInput(InstallationInput Base, string RegionCode);
/// <summary>
/// BootstrapExpiresAt is the only nullable member, so a result can carry no bootstrap expiry.
/// </summary>
public sealed record R2ProvisioningResult(bool Success, string ServerUrl, string ServerInstanceId,
    string MigrationHead, string Discovery, string DeviceCode, string BootstrapCode,
    DateTimeOffset? BootstrapExpiresAt, string ReleaseSha256, string ReleaseVersion,
    string SourceSnapshotSha256, string FreshState, string MediaPortalFresh, string RegionCode);
/// <summary>
/// Unlike the provisioning result, it has no success flag, device code or bootstrap code, and it
/// adds Country, TimeZone and SigningStatus.
/// </summary>
public sealed record R2HandoffReport(string ServerUrl, string ServerInstanceId, string MigrationHead,
    string Discovery, string ReleaseSha256, string ReleaseVersion, string SourceSnapshotSha256,
    string FreshState, string MediaPortalFresh, string Country, string RegionCode, string TimeZone,
    string SigningStatus);
