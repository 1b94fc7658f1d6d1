/*
 * Immutable record pairing connection input with a public URL and display name.
 */
namespace ZenraNor.ServerInstaller.Models;

public sealed record InstallationInput(ConnectionInput Connection, Uri PublicUrl, string DisplayName);
