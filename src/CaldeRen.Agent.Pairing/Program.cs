/*
 * Chooses between two modes from the command line: --pair opens the pairing window, running it
 * with administrator rights and relaunching itself elevated if needed; any other arguments start a
 * single-instance tray application. The tray registers for automatic restart with Windows.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;

namespace CaldeRen.Agent.Pairing;

public static class Program
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);

    [STAThread]
    public static void Main(string[] args)
    {
        // Any argument equal to --pair selects pairing, wherever it appears.
        if (args.Contains("--pair"))
        {
            RunPairing();
            return;
        }

        RunTray();
    }

    private static void RunPairing()
    {
        // The non-elevated process always exits here; only the elevated copy, started with the
        // same --pair argument, reaches the window.
        if (!IsAdministrator())
        {
            // Підвищуємося через UAC і виходимо.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = "--pair",
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch { /* користувач скасував UAC */ }
            return;
        }

        // The process ends when the pairing window closes.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new MainWindow());
    }

    private static void RunTray()
    {
        // The named mutex allows one tray per session; a second launch returns at once, and the
        // first keeps the mutex until its message loop ends.
        using var mutex = new Mutex(true, "CaldeRenAgentTray", out var createdNew);
        if (!createdNew) return; // вже запущений

        // Щоб трей перезапускався після перезавантаження чи встановлення оновлення.
        RegisterApplicationRestart(null, 0b11);

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new TrayAppContext());
    }

    /// <summary>
    /// Checks the current process token for membership in the built-in Administrators role.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
