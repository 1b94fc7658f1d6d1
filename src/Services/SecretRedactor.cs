using System.Text.RegularExpressions;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Replaces the secret part of a text and keeps the rest readable: private-key blocks, the value
/// of a password, secret, token, bootstrap code, device code or API key setting, and the user and
/// password in a URL. Host names, paths, fingerprints and exit messages stay as they are.
/// </summary>
public static partial class SecretRedactor
{
    private const string Marker = "[REDIGIERT]";

    [GeneratedRegex(@"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----.*?(?:-----END [A-Z0-9 ]*PRIVATE KEY-----|\z)", RegexOptions.Singleline)]
    private static partial Regex PrivateKeyBlock();

    /// <summary>
    /// The key may carry a prefix or suffix ("DB_PASSWORD", "tokenValue"); the value is a quoted
    /// string or runs to the next white space.
    /// </summary>
    [GeneratedRegex(@"(?<key>[\w.-]*(?:passwor[dt]|passwd|secret|token|bootstrap[ _-]?code|device[ _-]?code|api[ _-]?key)[\w.-]*)(?<separator>\s*[=:]\s*)(?<value>""[^""]*""|'[^']*'|[^\s""']+)", RegexOptions.IgnoreCase)]
    private static partial Regex SecretSetting();

    [GeneratedRegex(@"(?<scheme>\b[A-Za-z][A-Za-z0-9+.-]*://)[^\s/@:]+:[^\s/@]*@")]
    private static partial Regex UrlCredentials();

    public static string Redact(string value)
    {
        var redacted = PrivateKeyBlock().Replace(value, Marker);
        redacted = UrlCredentials().Replace(redacted, match => match.Groups["scheme"].Value + Marker + "@");
        return SecretSetting().Replace(redacted, match => match.Groups["key"].Value + match.Groups["separator"].Value + Marker);
    }
}
