using System.Globalization;
using ZenraNor.ServerInstaller.Models;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Reads the result the bootstrap prints as KEY=value lines between a line RESULT_BEGIN and a line
/// RESULT_END. The block holds the device and bootstrap codes.
/// </summary>
public static class ProvisioningResultParser
{
    private const string Begin = "RESULT_BEGIN";
    private const string End = "RESULT_END";

    public static ProvisioningResult Parse(string output)
    {
        var values = ReadBlock(output);
        return new ProvisioningResult(
            Get(values, "STATUS") == "success",
            Get(values, "SERVER_URL"),
            Get(values, "SERVER_INSTANCE_ID"),
            Get(values, "MIGRATION_HEAD"),
            Get(values, "HEALTH"),
            Get(values, "READINESS"),
            Get(values, "DISCOVERY"),
            Get(values, "DEVICE_CODE"),
            Get(values, "BOOTSTRAP_CODE"),
            ParseTime(Get(values, "BOOTSTRAP_EXPIRES_AT")) ?? throw Missing("BOOTSTRAP_EXPIRES_AT"),
            Get(values, "OS"),
            Get(values, "DOCKER_VERSION"),
            Get(values, "COMPOSE_VERSION"),
            Get(values, "CADDY_VERSION"),
            Get(values, "RELEASE_SHA256"));
    }

    /// <summary>
    /// Like Parse, but an empty BOOTSTRAP_EXPIRES_AT gives a null expiry.
    /// </summary>
    public static R2ProvisioningResult ParseR2(string output)
    {
        var values = ReadBlock(output);
        return new R2ProvisioningResult(
            Get(values, "STATUS") == "success",
            Get(values, "SERVER_URL"),
            Get(values, "SERVER_INSTANCE_ID"),
            Get(values, "MIGRATION_HEAD"),
            Get(values, "DISCOVERY"),
            Get(values, "DEVICE_CODE"),
            Get(values, "BOOTSTRAP_CODE"),
            ParseTime(Get(values, "BOOTSTRAP_EXPIRES_AT")),
            Get(values, "RELEASE_SHA256"),
            Get(values, "RELEASE_VERSION"),
            Get(values, "SOURCE_SNAPSHOT_SHA256"),
            Get(values, "FRESH_STATE"),
            Get(values, "MEDIA_PORTAL_FRESH"),
            Get(values, "REGION_CODE"));
    }

    /// <summary>
    /// Returns the output without the result block; a block that is never closed is removed to the
    /// end.
    /// </summary>
    public static string WithoutSecretResult(string output)
        => string.Join('\n', output.Split('\n').Where(OutsideResultBlock()));

    /// <summary>
    /// Returns a filter for consecutive output lines that is true for the lines outside the result
    /// block and false for the block and its markers.
    /// </summary>
    public static Func<string, bool> OutsideResultBlock()
    {
        var inside = false;
        return line =>
        {
            if (line.Trim() == Begin) inside = true;
            else if (line.Trim() == End && inside) inside = false;
            else return !inside;
            return false;
        };
    }

    private static Dictionary<string, string> ReadBlock(string output)
    {
        var lines = output.Split('\n').Select(line => line.Trim()).ToList();
        var begin = lines.IndexOf(Begin);
        var end = begin < 0 ? -1 : lines.IndexOf(End, begin + 1);
        if (end < 0)
        {
            throw new InvalidDataException("Die Serverinstallation hat kein Ergebnis gemeldet.");
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in lines.Skip(begin + 1).Take(end - begin - 1).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2))
        {
            values[pair[0]] = pair[1];
        }
        return values;
    }

    private static string Get(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : throw Missing(key);

    private static InvalidDataException Missing(string key)
        => new("Das Installationsergebnis enthält keinen gültigen Wert für " + key + ".");

    private static DateTimeOffset? ParseTime(string value)
    {
        if (value.Length == 0)
        {
            return null;
        }
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time
            : throw Missing("BOOTSTRAP_EXPIRES_AT");
    }
}
