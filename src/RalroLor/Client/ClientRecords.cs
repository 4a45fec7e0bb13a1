using System.Text.Json;

namespace RalroLor.Client;

/// <summary>
/// "RalroLor Client.json" in the launcher folder; LocalPlayer is relative to that folder.
/// </summary>
sealed record ClientConfig(string BuildServerUrl, string LocalPlayer, bool PreferLocalPlayer, string AccessApiUrl);

/// <summary>
/// installed.json: the installed update's folder under Versions and the SHA-256 of its manifest.
/// </summary>
sealed record InstalledGame(string Version, string Directory, string ManifestSha256);

sealed record GameManifest(int Schema, string Version, string Player, string ArchiveSha256, long ArchiveBytes, long UnpackedBytes, PackagePart[] Parts, PackageFile[] Files);

sealed record PackagePart(string Name, long Size, string Sha256);

sealed record PackageFile(string Path, long Size, string Sha256);

sealed record UpdateProgress(string Text, double Fraction);

static class JsonFiles
{
    /// <summary>
    /// Property names match without case, so PascalCase and camelCase documents read alike; values
    /// are written in camelCase.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    internal static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) ?? throw new JsonException("Empty document: " + path);

    internal static void Write<T>(string path, T value) => File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));
}
