using System.Security.Cryptography;

namespace CaldeRen.Agent.Core.Update;

/// <summary>Правила самооновлення: як часто перевіряти і якому маніфесту довіряти.</summary>
public static class UpdateChecker
{
    /// <summary>Хост сервера оновлень; інший приймається лише з allowAnyHost.</summary>
    private const string UpdateHost = "updates.example";

    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Version newer than the current one, an https URL on the update host (any URL with
    /// allowAnyHost) and a 64-hex SHA-256.
    /// </summary>
    public static bool IsValidManifest(UpdateManifest? manifest, string currentVersion, bool allowAnyHost)
    {
        if (manifest is null
            || !Version.TryParse(manifest.Version, out var latest)
            || !Version.TryParse(currentVersion, out var current)
            || latest <= current)
            return false;
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url)
            || (!allowAnyHost && (url.Scheme != Uri.UriSchemeHttps || url.Host != UpdateHost)))
            return false;
        return manifest.Sha256 is { Length: 64 } sha && sha.All(Uri.IsHexDigit);
    }

    /// <summary>SHA-256 файлу дорівнює очікуваному (регістр hex не важливий).</summary>
    public static bool VerifySha256(string path, string? expectedHex)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedHex,
            StringComparison.OrdinalIgnoreCase);
    }
}
