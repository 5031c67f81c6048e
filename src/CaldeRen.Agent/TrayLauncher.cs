/*
 * Starts the tray executable inside the active console user's session from a service process.
 * EnsureTrayRunning tries a series of cheap exits first: a missing executable, the hide marker, no
 * console session, or a tray already running in that session. Only then does it get the session
 * user's token, pass it to LaunchInSession and close it afterwards. LaunchInSession builds that
 * user's environment block and calls CreateProcessAsUser on the interactive desktop, releasing the
 * handles it receives. Exceptions never escape EnsureTrayRunning; they end in a debug log, so
 * callers can invoke it repeatedly as a routine check.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CaldeRen.Agent.Core;

namespace CaldeRen.Agent;

/// <summary>
/// Лаунчер трея для Session-0: SCM запускає служби в сесії 0, де
/// `Process.Start` показує вікно в ізольованому desktop.
/// Тут — чистий Win32 `CreateProcessAsUser` із токеном юзера
/// активної консольної сесії, що дає трею видиме вікно на справжньому
/// desktop користувача. Ідемпотентно: якщо трей уже працює в цій
/// сесії, нічого не робить.
/// </summary>
public static class TrayLauncher
{
    /// <summary>
    /// Process name without extension, as matched by Process.GetProcessesByName; it must agree with
    /// the executable file name built in EnsureTrayRunning.
    /// </summary>
    private const string TrayProcessName = "LanreDorUI";

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Needs the TCB privilege in the caller; a false return makes EnsureTrayRunning return without
    /// logging anything.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

    /// <summary>
    /// lpCommandLine is a StringBuilder because the Unicode CreateProcess may write into the
    /// command-line buffer, so the buffer must be mutable.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr hToken, string? lpApplicationName, StringBuilder lpCommandLine,
        IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles,
        uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    public static void EnsureTrayRunning(Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            string exePath = Path.Combine(AppContext.BaseDirectory, "LanreDorUI.exe");
            if (!File.Exists(exePath)) return;

            // Маркер приховування трею — не підіймаємо трей назад.
            if (File.Exists(AgentPaths.TrayHiddenMarkerFile)) return;

            uint sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == uint.MaxValue) return; // немає консольної сесії
            // Уже живе в цій сесії — нічого не робимо.
            if (IsTrayRunningInSession(sessionId)) return;

            // The token handle is owned here and closed in the finally whether the launch succeeds
            // or fails.
            if (!WTSQueryUserToken(sessionId, out IntPtr userToken)) return;
            try
            {
                LaunchInSession(userToken, exePath, sessionId, logger);
            }
            finally
            {
                CloseHandle(userToken);
            }
        }
        catch (Exception ex)
        {
            // Трей не критичний для звʼязку — тільки діагностика.
            logger.LogDebug(ex, "EnsureTrayRunning не вдався");
        }
    }

    /// <summary>
    /// Returns true for the first tray-named process whose session matches. For example, a tray in
    /// session 1 counts when sessionId is 1, but a copy in session 2 does not. The inspected
    /// Process object is disposed in the finally, even on the early return.
    /// </summary>
    private static bool IsTrayRunningInSession(uint sessionId)
    {
        foreach (var p in Process.GetProcessesByName(TrayProcessName))
        {
            try
            {
                // Reading SessionId can throw if the process exited after enumeration; such a
                // process is treated as not matching.
                if (p.SessionId == (int)sessionId) return true;
            }
            catch
            {
                // процес міг завершитись — ігноруємо
            }
            finally
            {
                p.Dispose();
            }
        }
        return false;
    }

    private static void LaunchInSession(IntPtr userToken, string exePath, uint sessionId,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // cb must carry the marshalled struct size for the API to accept it. lpDesktop names the
        // interactive window station and desktop so the window appears there rather than on the
        // service's desktop.
        var si = new STARTUPINFO
        {
            cb = Marshal.SizeOf<STARTUPINFO>(),
            lpDesktop = @"winsta0\default",
        };

        // Environment-блок юзерської сесії: трей успадковує TEMP/
        // APPDATA/USERPROFILE користувача, а не SYSTEM.
        IntPtr env;
        // bInherit false builds the block from the user's token alone instead of merging in the
        // service's own variables.
        CreateEnvironmentBlock(out env, userToken, false);
        try
        {
            // The path is quoted so spaces in the install directory do not split the command line.
            var cmd = new StringBuilder($"\"{exePath}\"");
            // The Unicode flag matches the block CreateEnvironmentBlock produces; the working
            // directory is the executable's folder.
            if (CreateProcessAsUser(
                    userToken, exePath, cmd,
                    IntPtr.Zero, IntPtr.Zero, bInheritHandles: false,
                    dwCreationFlags: 0x00000400, // CREATE_UNICODE_ENVIRONMENT
                    lpEnvironment: env,
                    lpCurrentDirectory: Path.GetDirectoryName(exePath),
                    ref si, out var pi))
            {
                // The child is not waited on, so both returned handles are closed at once while
                // the tray keeps running on its own.
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
                logger.LogInformation("Трей запущено в сесію {SessionId}", sessionId);
                FileLog.Info($"Трей запущено в сесію користувача {sessionId}");
            }
            else
            {
                // GetLastWin32Error is meaningful because the import sets SetLastError; the
                // failure is logged at debug level only.
                logger.LogDebug("CreateProcessAsUser: Win32 {Error}",
                    Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Field order and Unicode string marshalling must match the native layout; only cb and
    /// lpDesktop are set, and the rest stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }
}
