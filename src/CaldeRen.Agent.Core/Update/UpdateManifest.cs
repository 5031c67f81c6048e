namespace CaldeRen.Agent.Core.Update;

/// <summary>Маніфест оновлення на сервері оновлень: {"version", "url", "sha256"}.</summary>
public sealed class UpdateManifest
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}
