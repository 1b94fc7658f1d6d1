/*
 * Fixed German-region settings: country, time zone, the sixteen federal states with ISO codes,
 * core service names, and a host validator accepting IP literals or DNS names.
 */
using System.Text.RegularExpressions;

namespace ZenraNor.ServerInstaller.Models;

public sealed record GermanState(string Code, string Name);

public static class R2Configuration
{
    public const string Country = "DE";
    public const string TimeZone = "Europe/Berlin";
    public const bool LocalGeocodingAvailable = false;

    public static string ValidateHost(string value)
    {
        // Brackets are stripped so an IPv6 literal like [::1] parses as an address; IP literals
        // skip the DNS check.
        var host = value.Trim().Trim('[', ']');
        if (System.Net.IPAddress.TryParse(host, out _))
            return host;

        // Labels may not start with a hyphen and one trailing dot is allowed, so "example.org."
        // passes and returns "example.org".
        if (host.Length < 1
            || host.Length > 253
            || !Regex.IsMatch(host, @"^(?=.{1,253}$)(?!-)[A-Za-z0-9-]+(?:\.(?!-)[A-Za-z0-9-]+)*\.?$"))
            throw new ArgumentException("Bitte eine gültige IPv4-, IPv6- oder DNS-Adresse eingeben.");

        return host.TrimEnd('.');
    }

    public static readonly GermanState[] States =
    [
        new("DE-BW", "Baden-Württemberg"),
        new("DE-BY", "Bayern"),
        new("DE-BE", "Berlin"),
        new("DE-BB", "Brandenburg"),
        new("DE-HB", "Bremen"),
        new("DE-HH", "Hamburg"),
        new("DE-HE", "Hessen"),
        new("DE-MV", "Mecklenburg-Vorpommern"),
        new("DE-NI", "Niedersachsen"),
        new("DE-NW", "Nordrhein-Westfalen"),
        new("DE-RP", "Rheinland-Pfalz"),
        new("DE-SL", "Saarland"),
        new("DE-SN", "Sachsen"),
        new("DE-ST", "Sachsen-Anhalt"),
        new("DE-SH", "Schleswig-Holstein"),
        new("DE-TH", "Thüringen")
    ];

    public static readonly string[] CoreServices = ["ZenraNor API", "Messaging", "E-Mail", "Media Portal", "PostgreSQL/PostGIS", "ClamAV", "Caddy"];
}
