/*
 * Runs a seven-step WPF wizard that collects SSH access data, confirms the server's host key, runs
 * a preflight, checks DNS, installs through R2InstallerOrchestrator and then hands over the
 * resulting codes. _step picks which of seven panels is visible, and _maxStep limits how far the
 * sidebar navigation may jump. Both move forward only through Next_Click or a finished install.
 * Async button handlers run inside Guard, which turns exceptions into a redacted status message
 * and a progress line. The install reuses the connection captured by the preflight, streams
 * progress onto the UI thread and stores the result that the handoff copy and save actions read.
 * Closing the window cancels the shared lifetime token and drops the key path, identity,
 * connection and result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenraNor.ServerInstaller.Models;
using ZenraNor.ServerInstaller.Services;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using WPF = System.Windows;
using WPFControls = System.Windows.Controls;
namespace ZenraNor.ServerInstaller;
public partial class R3Window : WPF.Window
{
    /// <summary>
    /// Set on the first render so the icon and browse button are applied only once, even if
    /// OnContentRendered runs again.
    /// </summary>
    private bool _fileAndBrandEnhancementsApplied;

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (_fileAndBrandEnhancementsApplied)
        {
            return;
        }

        _fileAndBrandEnhancementsApplied = true;
        ApplyFileAndBrandEnhancements();
    }

    /// <summary>
    /// The browse button is added only when KeyBox sits directly in a StackPanel; in any other
    /// layout no button appears and the key path can still be typed by hand.
    /// </summary>
    private void ApplyFileAndBrandEnhancements()
    {
        // The compiled logo is the primary resource-pack asset. No external
        // installer resource is required for the title-bar icon.
        Uri logo = new("pack://application:,,,/Assets/zenranor_logo_pure.png");
        Icon = BitmapFrame.Create(logo);

        if (KeyBox.Parent is WPFControls.StackPanel keyPanel)
        {
            WPFControls.Button browse = new()
            {
                Content = "Datei auswählen …",
                HorizontalAlignment = WPF.HorizontalAlignment.Left,
                ToolTip = "Privaten OpenSSH-/PEM-Schlüssel auswählen; Dateien ohne Erweiterung werden unterstützt.",
            };
            browse.Click += BrowsePrivateKeyFile_Click;
            // Inserting at KeyBox's index plus one puts the button directly below the text box,
            // e.g. KeyBox at index 2 gives the button index 3 and shifts later children down by
            // one.
            int position = keyPanel.Children.IndexOf(KeyBox);
            keyPanel.Children.Insert(position + 1, browse);
        }
    }

    private void BrowsePrivateKeyFile_Click(object sender, WPF.RoutedEventArgs e)
    {
        // FilterIndex is 1-based, so 1 selects the "all files" filter first and keeps key files
        // without an extension visible by default.
        OpenFileDialog dialog = new()
        {
            Title = "Privaten OpenSSH-Schlüssel auswählen",
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Alle Dateien (*.*)|*.*|OpenSSH-/PEM-Schlüssel (*.pem;*.key)|*.pem;*.key",
            FilterIndex = 1,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The path is written before validation, so a rejected file still stays in KeyBox;
        // Connection() later reads exactly this text.
        KeyBox.Text = dialog.FileName;
        try
        {
            // Only NotSupportedException and InvalidDataException become status text; any other
            // exception from validation leaves the click handler.
            OpenSsh.ValidatePrivateKey(dialog.FileName);
            StatusText.Text = "OpenSSH-Schlüsseldatei ausgewählt. Der Inhalt wird nicht angezeigt oder gespeichert.";
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidDataException)
        {
            StatusText.Text = exception.Message;
        }
    }

    private readonly R2InstallerOrchestrator _orchestrator = new();
    /// <summary>
    /// Its token goes to every remote call, and the Closed handler cancels it, so closing the
    /// window stops a running fetch, preflight or install.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Titles, Descriptions and Help are all indexed with _step - 1 in ShowStep, so each must keep
    /// exactly seven entries in panel order.
    /// </summary>
    private static readonly string[] Titles = ["Serverzugang", "Server-Preflight", "Öffentliche ZenraNor-Adresse", "Region und Grundkonfiguration", "Dienste und Inhalte", "Zusammenfassung und Installation", "Übergabe"];
    private static readonly string[] Descriptions = ["Sichere SSH-Verbindung herstellen und die Identität des Zielservers unabhängig bestätigen.", "Eignung und leeren Ausgangszustand des Servers prüfen, ohne Änderungen vorzunehmen.", "Die dauerhaft von Clients, APIs und Browsern verwendete HTTPS-Adresse festlegen.", "Standortbezogene Referenzdaten und die korrekte Zeitzone bestimmen.", "Verpflichtende ZenraNor-Komponenten, Referenzinhalte und sichere Startwerte prüfen.", "Alle Angaben kontrollieren und die atomare Fresh Installation starten.", "Codes und technischen Abnahmenachweis sicher an den ersten Administrator übergeben."];
    private static readonly string[] Help = ["Verwenden Sie einen ausschließlich für Deployment vorgesehenen SSH-Schlüssel. Der Installer akzeptiert einen Hostschlüssel erst nach Ihrer ausdrücklichen Bestätigung und verwendet anschließend StrictHostKeyChecking.", "Debian 12 x86_64, mindestens 4 GiB RAM und 15 GiB freier Speicher sind erforderlich. Ein vorhandenes /opt/zenranor ist ein harter Abbruch, weil dieser Installer keine bestehende Installation verändert.", "Clients beginnen mit GET /.well-known/zenranor. INITIALIZED führt zum Login, UNINITIALIZED zum einmaligen Bootstrap. Fach-APIs liegen unter /api/v1; Caddy terminiert TLS und leitet nur definierte Pfade intern weiter.", "Europe/Berlin steuert die lokale Darstellung. Persistente Zeitstempel bleiben UTC. Das Bundesland bestimmt den regionalen Referenzkontext, erzeugt aber keine kundenspezifischen Einsatzdaten.", "Datenbanken und interne Dienste sind nicht öffentlich exponiert. Media Portal und API werden über HTTPS geroutet. Externe Provider, Enforcement und lokale Geokodierung bleiben ohne geprüfte Konfiguration deaktiviert.", "Das eingebettete Bundle wird gegen sein SHA-256-Manifest geprüft. Migration, Seed, UNINITIALIZED-Zustand, leere Kundentabellen, Media Portal, Readiness und Discovery sind zwingende Gates.", "Der Product Key gehört nicht in diesen Server-Installer. Er wird erst im Client-Bootstrap eingegeben und serverseitig autoritativ geprüft. Ein bereits initialisierter Server bleibt bei Ausfall des Manufacturer Service benutzbar."];
    /// <summary>
    /// _step is the visible step from 1 to 7; _maxStep is the highest step reached and is the upper
    /// bound for Nav_Click.
    /// </summary>
    private int _step = 1, _maxStep = 1;
    private HostIdentity? _identity;
    /// <summary>
    /// _connection is the connection the last preflight ran with; Install_Click compares it with
    /// the current inputs to detect edits made after the preflight.
    /// </summary>
    private ConnectionInput? _connection;
    private PreflightResult? _preflight;
    private R2ProvisioningResult? _result;
    /// <summary>
    /// Holds the friendly milestone texts shown in the sidebar; consecutive duplicates are not
    /// added.
    /// </summary>
    private readonly List<string> _progressHistory = [];
    private readonly InstallationLog _installationLog = new();
    public R3Window()
    {
        InitializeComponent();
        StateBox.ItemsSource = R2Configuration.States;
        // Preselects the entry at index 9 of R2Configuration.States.
        StateBox.SelectedIndex = 9;
        // Closing cancels pending work first, then cleans staged private keys and drops references
        // to the key path, host identity, connection and install result.
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            PrivateKeyStagingService.Cleanup();
            KeyBox.Clear();
            _identity = null;
            _connection = null;
            _result = null;
        };
        ShowStep();
    }
    /// <summary>
    /// The fetched identity is treated as unconfirmed: only its algorithm and fingerprint are
    /// shown, and the checkbox is enabled so the user can compare them independently before
    /// confirming.
    /// </summary>
    private async void FetchIdentity_Click(object s, WPF.RoutedEventArgs e) => await Guard(async () => { _identity = await HostIdentityService.FetchUntrustedAsync(HostBox.Text, Port(), _lifetime.Token); IdentityText.Text = "UNBESTÄTIGT\nAlgorithmus: " + _identity.Algorithm + "\nFingerprint: " + _identity.Fingerprint; ConfirmIdentityBox.IsEnabled = true; });
    private void ConfirmIdentity_Click(object s, WPF.RoutedEventArgs e)
    {
        // Confirmation needs both a fetched identity and the ticked checkbox; otherwise nothing is
        // stored and an error status is shown.
        if (_identity is null || ConfirmIdentityBox.IsChecked != true) { SetStatus("Identität zuerst abrufen und unabhängig prüfen."); return; }
        HostIdentityService.Confirm(_identity); IdentityText.Text += "\nStatus: bestätigt und installer-spezifisch gespeichert"; SetStatus("Serveridentität bestätigt.", false);
    }
    private async void Preflight_Click(object s, WPF.RoutedEventArgs e) => await Guard(async () =>
    {
        // The connection used is kept, so Install_Click can tell whether step 1 changed
        // afterwards; the text below is only reached when PreflightAsync returns without throwing.
        _connection = Connection(); _preflight = await _orchestrator.PreflightAsync(_connection, _lifetime.Token);
        // Sizes arrive in kilobytes and are divided by 1024 twice with integer division, so
        // 16,252,928 kB becomes 15872 and then 15 GiB, always rounding down.
        PreflightText.Text = $"ERGEBNIS: BESTANDEN\n\nHostname: {_preflight.Hostname}\nIdentität: {_preflight.UserIdentity}\nBetriebssystem: {_preflight.OsId} {_preflight.OsVersion} {_preflight.Architecture}\nFreier Speicher: {_preflight.AvailableKilobytes / 1024 / 1024} GiB\nArbeitsspeicher: {_preflight.TotalMemoryKilobytes / 1024 / 1024} GiB\nDocker vorhanden: {_preflight.DockerPresent}\nCompose vorhanden: {_preflight.ComposePresent}\nCaddy vorhanden: {_preflight.CaddyPresent}\n/opt/zenranor vorhanden: {_preflight.ZenraNorRootPresent}";
        SetStatus("Preflight bestanden. Der Server ist für eine Fresh Installation geeignet.", false);
    });
    /// <summary>
    /// CheckDnsAsync returns null on success or a message, and that same null test sets the status
    /// colour.
    /// </summary>
    private async void Dns_Click(object s, WPF.RoutedEventArgs e) => await Guard(async () => { string? error = await CheckDnsAsync(); DnsText.Text = error ?? "✓ DNS zeigt auf den Zielserver."; SetStatus(DnsText.Text, error is not null); });
    private async void Install_Click(object s, WPF.RoutedEventArgs e) => await Guard(async () =>
    {
        // Step 1 can be edited after the preflight; a preflight of other connection data counts as missing.
        if (_preflight is null || _connection != Connection()) throw new InvalidOperationException("Preflight fehlt.");
        // DNS is checked again here because the URL or host may have changed since the DNS step
        // was run.
        string? dnsBlocker = await CheckDnsAsync();
        if (dnsBlocker is not null)
        {
            throw new InvalidOperationException(dnsBlocker + " Korrigieren Sie DNS und führen Sie die DNS-Prüfung erneut aus, bevor Sie installieren.");
        }

        // A missing state selection throws before anything is started or logged.
        var state = (GermanState?)StateBox.SelectedItem ?? throw new InvalidOperationException("Bundesland auswählen.");
        var input = new InstallationInput(_connection!, InputValidator.ValidatePublicUrl(UrlBox.Text), DisplayBox.Text.Trim());
        // The finally block below re-enables the button and hides the main progress bar on
        // success, failure or cancellation, but the sidebar progress stays visible.
        InstallButton.IsEnabled = false; InstallProgress.Visibility = WPF.Visibility.Visible; InstallSidebarProgress.Visibility = WPF.Visibility.Visible;
        _progressHistory.Clear();
        SideProgressHistory.Text = string.Empty;
        // The log is restarted for each install with host, port and public URL, which also enables
        // the copy-log button from then on.
        _installationLog.Start(input.Connection.Host, input.Connection.Port, input.PublicUrl.AbsoluteUri);
        CopyInstallLogButton.IsEnabled = true;
        ReportInstallProgress("Installation wird vorbereitet …");
        // The progress callback marshals each message onto the UI thread with Dispatcher.Invoke,
        // which blocks the caller until the text has been updated.
        try { _result = await _orchestrator.InstallAsync(new R2InstallationInput(input, state.Code), progress: x => Dispatcher.Invoke(() => ReportInstallProgress(x)), cancellationToken: _lifetime.Token); }
        finally { InstallProgress.Visibility = WPF.Visibility.Collapsed; InstallButton.IsEnabled = true; }
        // Setting both fields to 7 shows the handoff panel; Back is disabled on step 7, and
        // Nav_Click never targets step 7.
        _step = _maxStep = 7; ShowStep();
        // The handoff report is shown as indented JSON and combines the install result with the
        // fixed country and time zone from R2Configuration.
        var report = new R2HandoffReport(_result.ServerUrl, _result.ServerInstanceId, _result.MigrationHead, _result.Discovery, _result.ReleaseSha256, _result.ReleaseVersion, _result.SourceSnapshotSha256, _result.FreshState, _result.MediaPortalFresh, R2Configuration.Country, _result.RegionCode, R2Configuration.TimeZone, "UNSIGNED DEVELOPMENT BUILD");
        HandoffText.Text = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
        HandoffDeviceCode.Text = _result.DeviceCode;
        HandoffBootstrapCode.Text = _result.BootstrapCode;
        // "O" prints the expiry in round-trip ISO 8601 form; a null expiry is shown as valid until
        // first successful use.
        HandoffValidity.Text = "Gültigkeit: " + (_result.BootstrapExpiresAt is null ? "bis zur ersten erfolgreichen Verwendung" : _result.BootstrapExpiresAt.Value.ToString("O"));
        SetStatus("Installation erfolgreich abgeschlossen. Sichern Sie Gerätecode und Bootstrap-Code und schließen Sie den Installer anschließend über die Schaltfläche.", false);
    });
    private async Task<string?> CheckDnsAsync()
    {
        // A SocketException becomes a message naming the URL's host; any other exception, such as
        // an invalid URL or host, propagates to the calling Guard.
        try { return await R2InstallerOrchestrator.CheckDnsAsync(InputValidator.ValidatePublicUrl(UrlBox.Text), R2Configuration.ValidateHost(HostBox.Text)); }
        catch (SocketException) { return $"Für {InputValidator.ValidatePublicUrl(UrlBox.Text).Host} wurde kein erreichbarer A-/AAAA-DNS-Eintrag gefunden."; }
    }
    private void ReportInstallProgress(string message)
    {
        // The log takes the raw message and redacts it itself; the empty check below is only for
        // the display.
        _installationLog.Append(message);
        // Whitespace-only lines that remain after redaction change nothing on screen.
        string redacted = SecretRedactor.Redact(message).Trim();
        if (string.IsNullOrWhiteSpace(redacted))
        {
            return;
        }

        // The installer may emit dozens of machine and subprocess lines for one
        // milestone. Show every current machine line, but keep the rolling side
        // list readable: only user-facing phases, checkpoints and warnings.
        SideProgressCurrent.Text = FriendlyProgress(redacted);
        // The main progress text always mirrors the current sidebar line, including non-milestone
        // machine output.
        ProgressText.Text = SideProgressCurrent.Text;
        // For example "phase=database status=started" passes IsMilestone because of its prefix, is
        // mapped to its German text and is added once even if repeated in a row; the whole list is
        // redrawn with a check mark per entry.
        if (IsMilestone(redacted))
        {
            if (_progressHistory.Count == 0 || _progressHistory[^1] != SideProgressCurrent.Text)
            {
                _progressHistory.Add(SideProgressCurrent.Text);
            }

            SideProgressHistory.Text = string.Join(Environment.NewLine, _progressHistory.Select(x => "✓ " + x));
        }
    }

    /// <summary>
    /// Tested on the redacted raw line, not the friendly text, so a line counts as a milestone if
    /// it contains an ellipsis, starts with "phase=" or starts with one of the two error prefixes.
    /// </summary>
    private static bool IsMilestone(string value) =>
        value.Contains('…') ||
        value.StartsWith("phase=", StringComparison.Ordinal) ||
        value.StartsWith("ERROR:", StringComparison.Ordinal) ||
        value.StartsWith("! ERROR:", StringComparison.Ordinal);

    /// <summary>
    /// Only exact phase strings get friendly texts; any other line longer than 180 characters is
    /// cut to its first 177 characters plus an ellipsis, e.g. a 200-character line becomes 178
    /// characters.
    /// </summary>
    private static string FriendlyProgress(string value) => value switch
    {
        "phase=prerequisites status=started" => "Systempakete und Docker werden vorbereitet …",
        "phase=prerequisites status=completed" => "Systemvoraussetzungen abgeschlossen",
        "phase=payload status=started" => "ZenraNor-Dateien werden eingerichtet …",
        "phase=payload status=completed" => "ZenraNor-Dateien eingerichtet",
        "phase=database status=started" => "Datenbanken, Migrationen und Referenzinhalte werden eingerichtet …",
        "phase=database status=completed" => "Datenbankeinrichtung abgeschlossen",
        "phase=services status=started" => "ZenraNor-Dienste werden gebaut und gestartet …",
        "phase=services status=completed" => "ZenraNor-Dienste gestartet",
        "phase=gateway status=started" => "HTTPS und Caddy werden eingerichtet …",
        "phase=gateway status=completed" => "HTTPS-Gateway eingerichtet",
        "phase=acceptance status=started" => "Readiness und Discovery werden geprüft …",
        "phase=acceptance status=completed" => "Abnahmeprüfungen abgeschlossen",
        _ when value.Length > 180 => value[..177] + "…",
        _ => value,
    };

    private void CopyInstallLog_Click(object s, WPF.RoutedEventArgs e)
    {
        try
        {
            // Before any install has started the log has no content, so nothing is copied and an
            // error status is shown.
            if (!_installationLog.HasContent)
            {
                SetStatus("Es ist noch kein Installationslog vorhanden.");
                return;
            }

            WPF.Clipboard.SetText(_installationLog.GetText());
            SetStatus("Der vollständige, geheimnisbereinigte Installationslog wurde in die Zwischenablage kopiert.", false);
        }
        catch (Exception exception)
        {
            // The exception text is redacted before display, as in every catch block here.
            SetStatus("Der Installationslog konnte nicht kopiert werden: " + SecretRedactor.Redact(exception.Message));
        }
    }
    /// <summary>
    /// The plain-text handoff reuses HandoffValidity.Text as displayed and throws before an install
    /// has finished; both callers catch this and show it as status.
    /// </summary>
    private string HandoffPlainText()
    {
        if (_result is null)
        {
            throw new InvalidOperationException("Es sind noch keine Übergabedaten vorhanden.");
        }

        return $"ZenraNor – sichere Übergabedaten{Environment.NewLine}Server: {_result.ServerUrl}{Environment.NewLine}Gerätecode: {_result.DeviceCode}{Environment.NewLine}Bootstrap-Code: {_result.BootstrapCode}{Environment.NewLine}{HandoffValidity.Text}{Environment.NewLine}Serverinstanz: {_result.ServerInstanceId}";
    }

    private void CopyDeviceCode_Click(object s, WPF.RoutedEventArgs e) => CopyHandoffValue(HandoffDeviceCode.Text, "Gerätecode");
    private void CopyBootstrapCode_Click(object s, WPF.RoutedEventArgs e) => CopyHandoffValue(HandoffBootstrapCode.Text, "Bootstrap-Code");
    /// <summary>
    /// An empty value is thrown as an exception so that it ends in the same catch and status path
    /// as a clipboard failure.
    /// </summary>
    private void CopyHandoffValue(string value, string label)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(label + " ist noch nicht verfügbar.");
            }

            WPF.Clipboard.SetText(value);
            SetStatus(label + " wurde in die Zwischenablage kopiert.", false);
        }
        catch (Exception exception) { SetStatus(SecretRedactor.Redact(exception.Message)); }
    }

    private void CopyHandoff_Click(object s, WPF.RoutedEventArgs e)
    {
        try { WPF.Clipboard.SetText(HandoffPlainText()); SetStatus("Alle Übergabedaten wurden in die Zwischenablage kopiert.", false); }
        catch (Exception exception) { SetStatus(SecretRedactor.Redact(exception.Message)); }
    }
    private void SaveHandoff_Click(object s, WPF.RoutedEventArgs e)
    {
        try
        {
            // The default file name uses the local time, e.g.
            // ZenraNor-Uebergabe-20240102-030405.txt, and .txt is appended if the user omits an
            // extension.
            var dialog = new SaveFileDialog
            {
                FileName = $"ZenraNor-Uebergabe-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                Filter = "Textdatei (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".txt",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // UTF8Encoding(false) writes the text without a byte order mark; the file is
            // overwritten if it exists.
            File.WriteAllText(dialog.FileName, HandoffPlainText(), new UTF8Encoding(false));
            SetStatus("Die Übergabedaten wurden am gewählten Speicherort gespeichert. Schützen und löschen Sie die Datei nach erfolgreicher Client-Initialisierung.", false);
        }
        catch (Exception exception) { SetStatus("Übergabedaten konnten nicht gespeichert werden: " + SecretRedactor.Redact(exception.Message)); }
    }
    /// <summary>
    /// ValidateStep throws to block advancing, and the error is shown as status; _maxStep only
    /// grows, so steps reached earlier stay reachable after going back.
    /// </summary>
    private void Next_Click(object s, WPF.RoutedEventArgs e) { try { ValidateStep(); if (_step < 7) { _step += 1; _maxStep = Math.Max(_maxStep, _step); ShowStep(); } } catch (Exception exception) { SetStatus(SecretRedactor.Redact(exception.Message)); } }
    private void Close_Click(object s, WPF.RoutedEventArgs e) => Close();
    /// <summary>
    /// Back works only on steps 2 to 6, so it can neither leave step 1 nor leave the handoff step.
    /// </summary>
    private void Back_Click(object s, WPF.RoutedEventArgs e) { if (_step is > 1 and < 7) { _step -= 1; ShowStep(); } }
    private void Nav_Click(object s, WPF.RoutedEventArgs e)
    {
        // The button's Tag holds the target step number; a jump is allowed only to a step already
        // reached and below 7, otherwise the status explains why.
        if (s is WPFControls.Button b && int.TryParse(b.Tag?.ToString(), out int target) && target <= _maxStep && target < 7) { _step = target; ShowStep(); return; }
        SetStatus("Dieser Schritt wird nach Abschluss der vorherigen Schritte verfügbar.");
    }
    /// <summary>
    /// Toggles the help column between hidden (width 0) and 310 pixels.
    /// </summary>
    private void Help_Click(object s, WPF.RoutedEventArgs e) => HelpColumn.Width = HelpColumn.Width.Value > 0 ? new WPF.GridLength(0) : new WPF.GridLength(310);
    private void Guide_Click(object s, WPF.RoutedEventArgs e) => new ServerSetupGuideWindow { Owner = this }.ShowDialog();
    /// <summary>
    /// Step 1 needs a fetched identity, the ticked checkbox and the installer's known-hosts file on
    /// disk; step 2 needs a preflight result; step 3 validates the URL only for its exception and
    /// needs a display name. Other steps have no check.
    /// </summary>
    private void ValidateStep() { if (_step == 1 && (_identity is null || ConfirmIdentityBox.IsChecked != true || !File.Exists(HostIdentityService.InstallerKnownHostsPath))) throw new InvalidOperationException("Bestätigen Sie zuerst die Serveridentität."); if (_step == 2 && _preflight is null) throw new InvalidOperationException("Führen Sie zuerst den Preflight erfolgreich aus."); if (_step == 3) { _ = InputValidator.ValidatePublicUrl(UrlBox.Text); if (string.IsNullOrWhiteSpace(DisplayBox.Text)) throw new ArgumentException("Geben Sie einen Anzeigenamen ein."); } }
    /// <summary>
    /// Rejects text that is not an integer, zero or anything above 65535, e.g. "22a", "0" and
    /// "70000" all throw.
    /// </summary>
    private int Port() { if (!int.TryParse(PortBox.Text, out int p) || p is <= 0 or > 65535) throw new ArgumentException("Der SSH-Port muss zwischen 1 und 65535 liegen."); return p; }
    /// <summary>
    /// Each call re-reads and re-validates the current fields, which is why Install_Click can
    /// compare it with the connection stored by the preflight.
    /// </summary>
    private ConnectionInput Connection() { string key = KeyBox.Text.Trim(); if (!File.Exists(key)) throw new ArgumentException("Der private SSH-Schlüssel wurde nicht gefunden."); if (string.IsNullOrWhiteSpace(UserBox.Text)) throw new ArgumentException("SSH-Benutzer fehlt."); return new(R2Configuration.ValidateHost(HostBox.Text), Port(), UserBox.Text.Trim(), key, HostIdentityService.InstallerKnownHostsPath); }
    private void ShowStep()
    {
        // Only the panel at index _step - 1 is visible; Next is hidden on steps 6 and 7, so the
        // install button and the close button are the only ways forward from there.
        var panels = new[] { ConnectionPanel, PreflightPanel, PublicUrlPanel, RegionPanel, ServicesPanel, SummaryPanel, HandoffPanel }; for (int i = 0; i < panels.Length; i++)panels[i].Visibility = i == _step - 1 ? WPF.Visibility.Visible : WPF.Visibility.Collapsed; HeaderTitle.Text = "ZenraNor Server einrichten"; Breadcrumb.Text = $"Server Installer  /  Schritt {_step} von 7"; PageTitle.Text = Titles[_step - 1]; PageDescription.Text = Descriptions[_step - 1]; ContextHelp.Text = Help[_step - 1]; BackButton.IsEnabled = _step is > 1 and < 7; NextButton.Visibility = _step is 6 or 7 ? WPF.Visibility.Collapsed : WPF.Visibility.Visible;
        // The summary is rebuilt from the current field texts each time step 6 is shown, so edits
        // made after going back are reflected.
        if (_step == 6) SummaryText.Text = $"Zielserver: {HostBox.Text}:{PortBox.Text}\nÖffentliche URL: {UrlBox.Text}\nAnzeigename: {DisplayBox.Text}\nLand/Region: DE / {((GermanState?)StateBox.SelectedItem)?.Code}\nZeitzone: Europe/Berlin\n\nKernkomponenten:\n- {string.Join("\n- ", R2Configuration.CoreServices)}\n\nSicherheits-/Provider-Defaults: Disabled\nLokale Geokodierung: nicht enthalten\nFresh-State-Gates: verpflichtend";
    }
    /// <summary>
    /// Messages count as errors unless false is passed: errors are dark red and successes a fixed
    /// green.
    /// </summary>
    private void SetStatus(string message, bool error = true) { StatusText.Foreground = error ? WPF.Media.Brushes.DarkRed : new WPF.Media.SolidColorBrush(WPF.Media.Color.FromRgb(20, 110, 60)); StatusText.Text = message; }
    /// <summary>
    /// Shows a waiting message, runs the action and maps cancellation to a plain message; any other
    /// error is redacted, shown as status and also written to the progress display and installation
    /// log.
    /// </summary>
    private async Task Guard(Func<Task> action) { try { SetStatus("Bitte warten …", false); await action(); } catch (OperationCanceledException) { SetStatus("Vorgang abgebrochen."); } catch (Exception exception) { string message = SecretRedactor.Redact(exception.Message); SetStatus(message); ReportInstallProgress("FEHLER: " + message); } }
}
