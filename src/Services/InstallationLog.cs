using System.Reflection;
using System.Text;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Thread-safe in-memory collector for the diagnostic installation log.
/// Appended messages are redacted before they are stored.
/// </summary>
public sealed class InstallationLog
{
    private readonly object _sync = new();
    private readonly StringBuilder _content = new();

    public void Start(string host, int port, string publicUrl)
    {
        lock (_sync)
        {
            // Start wipes everything logged earlier, so call it once at the beginning of each run.
            _content.Clear();
            _content.AppendLine("ZenraNor Server Installer – Installationslog");
            _content.AppendLine($"Installer-Version: {Assembly.GetExecutingAssembly().GetName().Version}");
            _content.AppendLine($"Gestartet (UTC): {DateTimeOffset.UtcNow:O}");
            _content.AppendLine($"Zielserver: {host}:{port}");
            _content.AppendLine($"Öffentliche URL: {publicUrl}");
            _content.AppendLine("Hinweis: Zugangsdaten und erkannte Geheimnisse wurden redigiert.");
            _content.AppendLine(new string('-', 72));
        }
    }

    public void Append(string message)
    {
        // Redaction happens before taking the lock, so unredacted text is never stored.
        var redacted = SecretRedactor.Redact(message).TrimEnd();
        if (string.IsNullOrWhiteSpace(redacted))
        {
            return;
        }

        lock (_sync)
        {
            // Each physical line gets its own UTC timestamp; CRLF and lone CR are normalized to LF
            // first.
            foreach (var line in redacted.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                _content.Append('[').Append(DateTimeOffset.UtcNow.ToString("O")).Append("] ").AppendLine(line);
            }
        }
    }

    public string GetText()
    {
        lock (_sync)
        {
            return _content.ToString();
        }
    }

    public bool HasContent
    {
        get
        {
            lock (_sync)
            {
                return _content.Length > 0;
            }
        }
    }
}
