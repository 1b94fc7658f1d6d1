using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Regional revision of the installer: preflight and DNS check are InstallerOrchestrator's, the
/// install runs the same steps with the region code passed to the bootstrap.
/// </summary>
public sealed class R2InstallerOrchestrator
{
    private readonly InstallerOrchestrator _base = new();

    public Task<PreflightResult> PreflightAsync(ConnectionInput input, CancellationToken cancellationToken)
        => _base.PreflightAsync(input, cancellationToken);

    public static Task<string?> CheckDnsAsync(Uri publicUrl, string sshHost)
        => InstallerOrchestrator.CheckDnsAsync(publicUrl, sshHost);

    /// <summary>
    /// Every bootstrap stdout line outside the result block goes to progress while the bootstrap
    /// runs, so the codes in the block never reach the progress list or the log.
    /// </summary>
    public async Task<R2ProvisioningResult> InstallAsync(R2InstallationInput input, Action<string> progress, CancellationToken cancellationToken)
    {
        var outsideResult = ProvisioningResultParser.OutsideResultBlock();
        var result = await InstallerOrchestrator.RunBootstrapAsync(input.Base, " --region-code " + input.RegionCode, progress,
            line => { if (outsideResult(line)) progress(line); }, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Serverinstallation fehlgeschlagen: " + InstallationFailureFormatter.Summarize(result.Error, ProvisioningResultParser.WithoutSecretResult(result.Output)));
        }
        return ProvisioningResultParser.ParseR2(result.Output);
    }
}
