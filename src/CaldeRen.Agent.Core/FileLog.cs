namespace CaldeRen.Agent.Core;

/// <summary>
/// Простий файловий журнал у LogsDir. A failure to write is swallowed, so logging never breaks
/// the caller.
/// </summary>
public static class FileLog
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AgentPaths.LogsDir);
                File.AppendAllText(Path.Combine(AgentPaths.LogsDir, "agent.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* журнал не критичний */ }
    }
}
