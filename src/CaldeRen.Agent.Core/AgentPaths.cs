namespace CaldeRen.Agent.Core;

/// <summary>
/// Шляхи даних агента: %ProgramData%\CaldeRen\Agent, або тека з CALDEREN_AGENT_DATA_DIR.
/// The variable is read on every access, so tests and runs can point the agent elsewhere.
/// </summary>
public static class AgentPaths
{
    /// <summary>Коренева тека даних: конфіг, стан, ключ поза Windows.</summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("CALDEREN_AGENT_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CaldeRen", "Agent");

    public static string ConfigFile => Path.Combine(DataDir, "config.json");
    public static string StateFile => Path.Combine(DataDir, "state.json");
    public static string KeysDir => Path.Combine(DataDir, "keys");

    /// <summary>Тека обміну зі треєм: файл статусу і файли *.trigger, за якими стежить служба.</summary>
    public static string IpcDir => Path.Combine(DataDir, "ipc");
    public static string StatusFile => Path.Combine(IpcDir, "status.json");
    public static string ReportTriggerFile => Path.Combine(IpcDir, "report.trigger");

    /// <summary>Поки цей маркер є, служба не запускає трей.</summary>
    public static string TrayHiddenMarkerFile => Path.Combine(IpcDir, "tray.hidden");

    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string LogsDir => Path.Combine(DataDir, "logs");
}
