namespace CaldeRen.Agent.Core;

/// <summary>Робочий стан служби між циклами і перезапусками.</summary>
public sealed class AgentState
{
    public string? LastSpecsHash { get; set; }
    public DateTimeOffset? LastReportUtc { get; set; }
    /// <summary>Час сервера мінус локальний час, у секундах.</summary>
    public double ClockOffsetSeconds { get; set; }
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    /// <summary>Свіжий стан, якщо файлу ще немає.</summary>
    public static AgentState Load() => JsonFile.Load<AgentState>(AgentPaths.StateFile) ?? new();

    public void Save() => JsonFile.Save(AgentPaths.StateFile, this);

    public static void Delete() => JsonFile.Delete(AgentPaths.StateFile);
}
