using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// The server release embedded in the installer: the archive and its SHA-256 manifest.
/// </summary>
public static class ReleasePayload
{
    private const string ArchiveName = "zenranor-server.tar.gz";
    private const string ManifestName = "zenranor-server-manifest.json";

    /// <summary>
    /// Writes archive and manifest into the directory and checks the archive's SHA-256 against the
    /// manifest's sha256 field; a missing resource or a mismatch throws InvalidDataException.
    /// </summary>
    public static (string ArchivePath, string ManifestPath, string Sha256) ExtractAndVerify(string directory)
    {
        Directory.CreateDirectory(directory);
        var archivePath = Extract(ArchiveName, directory);
        var manifestPath = Extract(ManifestName, directory);

        string sha256;
        using (var archive = File.OpenRead(archivePath))
        {
            sha256 = Convert.ToHexStringLower(SHA256.HashData(archive));
        }

        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var expected = manifest.RootElement.TryGetProperty("sha256", out var value) ? value.GetString() : null;
        if (!string.Equals(expected, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Das eingebettete Release-Bundle stimmt nicht mit seinem SHA-256-Manifest überein.");
        }
        return (archivePath, manifestPath, sha256);
    }

    private static string Extract(string name, string directory)
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Das eingebettete Release-Bundle ist unvollständig (" + name + " fehlt).");
        var path = Path.Combine(directory, name);
        using var file = File.Create(path);
        resource.CopyTo(file);
        return path;
    }
}
