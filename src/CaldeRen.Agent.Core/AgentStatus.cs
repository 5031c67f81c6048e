namespace CaldeRen.Agent.Core;

/// <summary>Стан служби для трею: що показати користувачу.</summary>
public sealed class AgentStatus
{
    /// <summary>ok, not_paired, error, blocked або update_pending.</summary>
    public string State { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? Subdomain { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }

    /// <summary>Null, поки служба не записала статус.</summary>
    public static AgentStatus? Load() => JsonFile.Load<AgentStatus>(AgentPaths.StatusFile);

    public void Save() => JsonFile.Save(AgentPaths.StatusFile, this);
}
