using System.Net;
using System.Text.RegularExpressions;
using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

public static partial class InputValidator
{
    /// <summary>
    /// Only letters, digits, dots and hyphens are allowed, which keeps the host from being parsed
    /// as an ssh option or holding shell characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9.-]+$")]
    private static partial Regex HostPattern();

    /// <summary>
    /// Lower-case Unix style login, at most 32 characters, starting with a letter or underscore.
    /// </summary>
    [GeneratedRegex("^[a-z_][a-z0-9_-]{0,31}$")]
    private static partial Regex UserPattern();

    public static ConnectionInput ValidateConnection(string host, string portText, string user, string privateKey, string knownHosts)
    {
        host = host.Trim();
        user = user.Trim();
        if (!HostPattern().IsMatch(host) || host.StartsWith('.') || host.EndsWith('.'))
        {
            throw new ArgumentException("SSH-Host ist ungültig.");
        }
        // int.TryParse uses the current culture; the range check rejects 0 and anything above
        // 65535.
        if (!int.TryParse(portText, out var port) || port is < 1 or > 65535)
        {
            throw new ArgumentException("SSH-Port ist ungültig.");
        }
        if (!UserPattern().IsMatch(user))
        {
            throw new ArgumentException("SSH-Benutzer ist ungültig.");
        }
        if (!File.Exists(privateKey))
        {
            throw new ArgumentException("Die private SSH-Schlüsseldatei wurde nicht gefunden.");
        }
        if (!File.Exists(knownHosts))
        {
            throw new ArgumentException("Die known_hosts-Datei wurde nicht gefunden.");
        }
        // Paths are made absolute so later ssh calls do not depend on the working directory.
        return new ConnectionInput(host, port, user, Path.GetFullPath(privateKey), Path.GetFullPath(knownHosts));
    }

    public static Uri ValidatePublicUrl(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.AbsolutePath != "/")
        {
            throw new ArgumentException("Die öffentliche ZenraNor-Adresse muss eine HTTPS-Basisadresse ohne Pfad, Query oder Fragment sein.");
        }
        // IP literals are refused because the public address has to be a DNS name for the public
        // HTTPS setup.
        if (IPAddress.TryParse(uri.Host, out _))
        {
            throw new ArgumentException("Für öffentliches HTTPS muss ein DNS-Name verwendet werden.");
        }
        return uri;
    }

    public static string GetCanonicalBaseUrl(Uri uri) => uri.GetLeftPart(UriPartial.Authority);
}
