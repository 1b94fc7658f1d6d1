/*
 * A WPF wizard window that walks the user through five panels: connection check, public address,
 * summary, installation progress and result. Each button handler runs its work inside Guard, which
 * disables the window while it runs and puts any exception message in the status line. Each step
 * saves its result in a field (_connection, _preflight, _publicUrl, _result), and later steps read
 * those fields, so the handlers only work when run in panel order. The last step can copy the
 * codes to the clipboard or save a JSON report built from the stored results.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenraNor.ServerInstaller.Models;
using ZenraNor.ServerInstaller.Services;
using Microsoft.Win32;

namespace ZenraNor.ServerInstaller;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single orchestrator instance handles both the preflight call and the install call.
    /// </summary>
    private readonly InstallerOrchestrator _orchestrator = new InstallerOrchestrator();
    /// <summary>
    /// These four fields stay null until their step succeeds. Later handlers dereference them
    /// without checks and rely on the panel order to guarantee they are set.
    /// </summary>
    private ConnectionInput _connection;
    private PreflightResult _preflight;
    private Uri _publicUrl;
    private ProvisioningResult _result;

    public MainWindow()
    {
        InitializeComponent();
        // The key and known_hosts boxes default to the usual paths under the user profile's .ssh
        // folder.
        KeyBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_ed25519");
        KnownHostsBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
    }

    private void ChooseKey_Click(object sender, RoutedEventArgs e) => ChooseFile(KeyBox);

    private void ChooseKnownHosts_Click(object sender, RoutedEventArgs e) => ChooseFile(KnownHostsBox);

    /// <summary>
    /// If the dialog is cancelled, the box keeps its current text.
    /// </summary>
    private static void ChooseFile(TextBox box)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog() == true)
        {
            box.Text = dialog.FileName;
        }
    }

    private async void CheckConnection_Click(object sender, RoutedEventArgs e)
    {
        await Guard(async () =>
        {
            // If validation or preflight throws, Guard shows the exception message and the wizard
            // stays on the connection panel.
            _connection = InputValidator.ValidateConnection(HostBox.Text, PortBox.Text, UserBox.Text, KeyBox.Text, KnownHostsBox.Text);
            _preflight = await _orchestrator.PreflightAsync(_connection, CancellationToken.None);
            Show(AddressPanel, "2 ZenraNor-Adresse");
            StatusText.Text = "✓ SSH-Verbindung · ✓ Hostschlüssel · ✓ Debian 12 x86_64 · ✓ Speicher · ✓ keine vorhandene ZenraNor-Installation";
        });
    }

    private async void CheckAddress_Click(object sender, RoutedEventArgs e)
    {
        await Guard(async () =>
        {
            _publicUrl = InputValidator.ValidatePublicUrl(UrlBox.Text);
            // A null result means there is no DNS warning, so the success text is shown instead.
            var dnsWarning = await InstallerOrchestrator.CheckDnsAsync(_publicUrl, _connection.Host);
            SummaryText.Text =
                $"Zielserver: {_connection.Host}:{_connection.Port}\n" +
                $"SSH-Benutzer: {_connection.User}\n" +
                $"ZenraNor URL: {_publicUrl}\n" +
                "Installationspfad: /opt/zenranor\n" +
                $"Linux: {_preflight.OsId} {_preflight.OsVersion} {_preflight.Architecture}";
            Show(SummaryPanel, "3 Zusammenfassung");
            StatusText.Text = dnsWarning ?? "✓ DNS-Zuordnung plausibel";
        });
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The progress panel is shown before Guard runs, so it stays visible during the install.
        // On failure the wizard remains on this panel and the error appears in the status line.
        Show(ProgressPanel, "4 Installation");
        await Guard(async () =>
        {
            var input = new InstallationInput(_connection, _publicUrl, DisplayNameBox.Text.Trim());
            // The progress callback goes through Dispatcher.Invoke so it can update controls even
            // when called off the UI thread. Each message replaces ProgressText and is also
            // appended to the DetailsBox log.
            _result = await _orchestrator.InstallAsync(input, message => Dispatcher.Invoke(() =>
            {
                ProgressText.Text = message;
                DetailsBox.AppendText(message + Environment.NewLine);
            }), CancellationToken.None);

            ResultServer.Text = _result.ServerUrl;
            ResultDevice.Text = _result.DeviceCode;
            ResultBootstrap.Text = _result.BootstrapCode;
            ResultExpiry.Text = $"Gültig bis: {_result.BootstrapExpiresAt.LocalDateTime:g}";
            Show(DonePanel, "5 Fertig");
            StatusText.Text = "Installieren oder starten Sie jetzt den ZenraNor Windows Client und übernehmen Sie Serveradresse, Gerätecode und Bootstrap-Code.";
        });
    }

    private void CopyServer_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ResultServer.Text);

    private void CopyDevice_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ResultDevice.Text);

    private void CopyBootstrap_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ResultBootstrap.Text);

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        // A report needs both preflight and install results, so the button does nothing until
        // installation has finished.
        if (_result is null || _preflight is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"ZenraNor-Server-Installation-{DateTime.UtcNow:yyyyMMddTHHmmssZ}.json",
            Filter = "JSON (*.json)|*.json"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The JSON property names in this anonymous object come from the member names, for example
        // Host and ServerUrl.
        var report = new
        {
            CreatedAt = DateTimeOffset.UtcNow,
            _connection.Host,
            _result.ServerUrl,
            InstallerVersion = InstallerVersion(),
            _result.ServerInstanceId,
            _result.Os,
            InstallPath = "/opt/zenranor",
            _result.DockerVersion,
            _result.ComposeVersion,
            _result.CaddyVersion,
            _result.MigrationHead,
            _result.Health,
            _result.Readiness,
            _result.Discovery,
            ReleaseSource = "https://releases.example",
            _result.ReleaseSha256
        };
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Falls back to "unknown" when the assembly has no version.
    /// </summary>
    private static string InstallerVersion() =>
        typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown";

    private async Task Guard(Func<Task> action)
    {
        try
        {
            StatusText.Text = string.Empty;
            // Disabling the whole window blocks repeated clicks while the action is awaited. The
            // finally block re-enables it even when the action throws.
            IsEnabled = false;
            await action();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void Show(UIElement panel, string title)
    {
        // All five panels are collapsed first, so only the requested panel is left visible.
        foreach (var element in new UIElement[] { ConnectionPanel, AddressPanel, SummaryPanel, ProgressPanel, DonePanel })
        {
            element.Visibility = Visibility.Collapsed;
        }

        panel.Visibility = Visibility.Visible;
        StepTitle.Text = title;
    }
}
