namespace CaldeRen.Agent.Core;

/// <summary>Версія агента, задана у файлі збірки (Version).</summary>
public static class AgentVersionInfo
{
    public static string Current { get; } =
        typeof(AgentVersionInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
