using System.Text.Json.Serialization;

namespace CaldeRen.Agent.Core.Config;

/// <summary>Привʼязка компʼютера до організації, записана вікном звʼязування.</summary>
public sealed class AgentConfig
{
    public string? Subdomain { get; set; }
    public string? AgentUid { get; set; }
    public DateTimeOffset? PairedAtUtc { get; set; }
    /// <summary>Адреса API замість адреси організації (CALDEREN_AGENT_API_BASE під час звʼязування).</summary>
    public string? ApiBaseOverride { get; set; }
    /// <summary>Імʼя ключа в сховищі; вікно звʼязування його не задає.</summary>
    public string KeyName { get; set; } = "CaldeRen.Agent.Key";

    [JsonIgnore]
    public bool IsPaired => !string.IsNullOrEmpty(AgentUid) && !string.IsNullOrEmpty(Subdomain);

    /// <summary>ApiBaseOverride, якщо задано, інакше адреса організації за її піддоменом.</summary>
    public Uri ApiBase() => new(!string.IsNullOrEmpty(ApiBaseOverride)
        ? ApiBaseOverride
        : $"https://{Subdomain}.example");

    /// <summary>Null, якщо компʼютер ще не звʼязували.</summary>
    public static AgentConfig? Load() => JsonFile.Load<AgentConfig>(AgentPaths.ConfigFile);

    public void Save() => JsonFile.Save(AgentPaths.ConfigFile, this);

    public static void Delete() => JsonFile.Delete(AgentPaths.ConfigFile);
}
