/*
 * Runs a seven-step WPF wizard that provisions a remote server over SSH and shows the result. The
 * steps fetch and confirm the host key, run a preflight, check DNS, install, and display the
 * handoff data. The step counter and the identity, connection, preflight and result fields carry
 * state between handlers, and Next refuses to advance until each step's precondition holds. Async
 * handlers run through Guard, which reports failures in the status line, and every remote call
 * uses a token that is cancelled when the window closes.
 */
using ZenraNor.ServerInstaller.Models;
using ZenraNor.ServerInstaller.Services;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace ZenraNor.ServerInstaller;
public partial class R2Window : Window
{
 private HostIdentity? _identity;ConnectionInput? _connection;PreflightResult? _preflight;R2ProvisioningResult? _result;int _step=1;
 private readonly R2InstallerOrchestrator _orchestrator=new();private readonly CancellationTokenSource _lifetime=new();
 /// <summary>
 /// Closing cancels the shared token so in-flight SSH or install calls stop, then clears the key
 /// path and the held state.
 /// </summary>
 public R2Window(){InitializeComponent();StateBox.ItemsSource=R2Configuration.States;StateBox.SelectedIndex=9;Closed+=(_,_)=>{_lifetime.Cancel();KeyBox.Clear();_identity=null;_connection=null;_result=null;};ShowStep();}
 /// <summary>
 /// The fetched key is shown as unconfirmed and only unlocks the confirmation checkbox; nothing is
 /// stored until ConfirmIdentity_Click.
 /// </summary>
 private async void FetchIdentity_Click(object s,RoutedEventArgs e)=>await Guard(async()=>{_identity=await HostIdentityService.FetchUntrustedAsync(HostBox.Text,Port(),_lifetime.Token);IdentityText.Text="UNBESTÄTIGT – "+_identity.Algorithm+"\n"+_identity.Fingerprint;ConfirmIdentityBox.IsEnabled=true;});
 /// <summary>
 /// Both a fetched identity and a ticked checkbox are required before Confirm stores the key;
 /// otherwise only a hint is shown.
 /// </summary>
 private void ConfirmIdentity_Click(object s,RoutedEventArgs e){if(_identity is null||ConfirmIdentityBox.IsChecked!=true){StatusText.Text="Identität abrufen und unabhängig prüfen.";return;}HostIdentityService.Confirm(_identity);IdentityText.Text+="\nBestätigt und lokal gespeichert.";}
 /// <summary>
 /// The kilobyte values are divided by 1024 twice to get GiB, so 3,145,728 KB shows as 3 and
 /// fractions are dropped.
 /// </summary>
 private async void Preflight_Click(object s,RoutedEventArgs e)=>await Guard(async()=>{_connection=Connection();_preflight=await _orchestrator.PreflightAsync(_connection,_lifetime.Token);PreflightText.Text=$"Hostname: {_preflight.Hostname}\nIdentität: {_preflight.UserIdentity}\nOS: {_preflight.OsId} {_preflight.OsVersion} {_preflight.Architecture}\nFreier Speicher: {_preflight.AvailableKilobytes/1024/1024} GiB\nRAM: {_preflight.TotalMemoryKilobytes/1024/1024} GiB\nDocker: {_preflight.DockerPresent}\nCompose: {_preflight.ComposePresent}\nCaddy: {_preflight.CaddyPresent}\n/opt/zenranor: {_preflight.ZenraNorRootPresent}";StatusText.Text="Preflight bestanden.";});
 /// <summary>
 /// A null result from the DNS check means no mismatch was reported, so the success text is shown.
 /// </summary>
 private async void Dns_Click(object s,RoutedEventArgs e)=>await Guard(async()=>{DnsText.Text=await R2InstallerOrchestrator.CheckDnsAsync(InputValidator.ValidatePublicUrl(UrlBox.Text),R2Configuration.ValidateHost(HostBox.Text)) ?? "DNS zeigt auf den Zielserver.";});
 /// <summary>
 /// Install rebuilds the connection from the current fields and requires it to equal the one used
 /// in preflight, so edits after preflight force a rerun. Progress callbacks are marshalled to the
 /// UI thread through the Dispatcher.
 /// </summary>
 private async void Install_Click(object s,RoutedEventArgs e)=>await Guard(async()=>{if(_preflight is null||_connection!=Connection())throw new InvalidOperationException("Preflight fehlt.");var state=(GermanState?)StateBox.SelectedItem ?? throw new InvalidOperationException("Bundesland auswählen.");var input=new InstallationInput(_connection!,InputValidator.ValidatePublicUrl(UrlBox.Text),DisplayBox.Text.Trim());InstallButton.IsEnabled=false;InstallProgress.Visibility=Visibility.Visible;_result=await _orchestrator.InstallAsync(new R2InstallationInput(input,state.Code),x=>Dispatcher.Invoke(()=>ProgressText.Text=x),_lifetime.Token);InstallProgress.Visibility=Visibility.Collapsed;_step=7;ShowStep();
  // The device code, bootstrap code and expiry (round-trip "O" format) are appended outside the
  // serialized JSON report.
  var handoff=new R2HandoffReport(_result.ServerUrl,_result.ServerInstanceId,_result.MigrationHead,_result.Discovery,_result.ReleaseSha256,_result.ReleaseVersion,_result.SourceSnapshotSha256,_result.FreshState,_result.MediaPortalFresh,R2Configuration.Country,_result.RegionCode,R2Configuration.TimeZone,"UNSIGNED DEVELOPMENT BUILD");HandoffText.Text=JsonSerializer.Serialize(handoff,new JsonSerializerOptions{WriteIndented=true})+$"\n\nGerätecode: {_result.DeviceCode}\nBootstrap-Code: {_result.BootstrapCode}\nGültig bis: {_result.BootstrapExpiresAt:O}";});
 /// <summary>
 /// Step 1 also needs the installer's known-hosts file on disk, and step 3 validates the URL and
 /// name before leaving. Steps 4 and 5 advance without checks.
 /// </summary>
 private void Next_Click(object s,RoutedEventArgs e){try{if(_step==1&&(_identity is null||ConfirmIdentityBox.IsChecked!=true||!File.Exists(HostIdentityService.InstallerKnownHostsPath)))throw new InvalidOperationException("Serveridentität bestätigen.");if(_step==2&&_preflight is null)throw new InvalidOperationException("Preflight ausführen.");if(_step==3){InputValidator.ValidatePublicUrl(UrlBox.Text);if(string.IsNullOrWhiteSpace(DisplayBox.Text))throw new ArgumentException("Anzeigenamen eingeben.");}if(_step<7)_step++;ShowStep();}catch(Exception ex){StatusText.Text=ex.Message;}}
 private void Back_Click(object s,RoutedEventArgs e){if(_step>1&&_step<7){_step--;ShowStep();}}
 /// <summary>
 /// Accepts only 1 to 65535, so "0", "70000" or non-numeric text throws.
 /// </summary>
 private int Port(){return int.TryParse(PortBox.Text,out var p)&&p>0&&p<=65535?p:throw new ArgumentException("Ungültiger SSH-Port.");}
 /// <summary>
 /// The installer's own known-hosts path is passed, so the connection checks against the key
 /// confirmed in step 1.
 /// </summary>
 private ConnectionInput Connection(){var key=KeyBox.Text.Trim();if(!File.Exists(key))throw new ArgumentException("SSH-Schlüssel nicht gefunden.");return new(R2Configuration.ValidateHost(HostBox.Text),Port(),UserBox.Text.Trim(),key,HostIdentityService.InstallerKnownHostsPath);}
 /// <summary>
 /// Exactly one panel is visible. Next is hidden on steps 6 and 7, so only a successful install
 /// reaches step 7, where Back is also disabled.
 /// </summary>
 private void ShowStep(){foreach(var(p,n)in new[]{(Step1Panel,1),(Step2Panel,2),(Step3Panel,3),(Step4Panel,4),(Step5Panel,5),(Step6Panel,6),(Step7Panel,7)})p.Visibility=n==_step?Visibility.Visible:Visibility.Collapsed;StepTitle.Text=$"Schritt {_step} von 7";BackButton.IsEnabled=_step>1&&_step<7;NextButton.Visibility=_step is 6 or 7?Visibility.Collapsed:Visibility.Visible;if(_step==6)SummaryText.Text=$"Ziel: {HostBox.Text}:{PortBox.Text}\nURL: {UrlBox.Text}\nName: {DisplayBox.Text}\nRegion: {((GermanState?)StateBox.SelectedItem)?.Name}\nZeitzone: Europe/Berlin\nKern: {string.Join(", ",R2Configuration.CoreServices)}\nProvider/Security: Disabled\nLokale Geokodierung: nicht enthalten";}
 /// <summary>
 /// Cancellation gets its own message, and other exception text passes through SecretRedactor
 /// before it is displayed.
 /// </summary>
 private async Task Guard(Func<Task> action){try{StatusText.Text="Bitte warten …";await action();}catch(OperationCanceledException){StatusText.Text="Abgebrochen.";}catch(Exception ex){StatusText.Text=SecretRedactor.Redact(ex.Message);}}
}
