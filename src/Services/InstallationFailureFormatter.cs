namespace ZenraNor.ServerInstaller.Services;

public static class InstallationFailureFormatter
{
    /// <summary>
    /// Stderr comes before stdout, and every line is redacted before it is chosen.
    /// </summary>
    public static string Summarize(string? stderr, string? stdout)
    {
        var lines = string.Join(Environment.NewLine, [stderr ?? string.Empty, stdout ?? string.Empty])
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => SecretRedactor.Redact(line).Trim().TrimStart('!').Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();

        // The last explicit "ERROR:" line wins, then the last line containing failed or
        // fehlgeschlagen, then the last line of any kind.
        var explicitError = lines.LastOrDefault(line => line.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
        if (explicitError is not null)
        {
            return explicitError["ERROR:".Length..].Trim();
        }

        return lines.LastOrDefault(line => line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                                        || line.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase))
            ?? lines.LastOrDefault()
            ?? "Unbekannter Remote-Fehler. Installationslog prüfen.";
    }
}
