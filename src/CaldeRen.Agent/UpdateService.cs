/*
 * Reads a JSON update manifest and, when it names a newer agent build, downloads the MSI, checks
 * its SHA-256 and starts a silent msiexec install. TryUpdateAsync passes through its gates in
 * order: the opt-out variable, manifest fetch and validation, comparison with the version
 * registered under the Uninstall keys, and a file-name check on the version. It writes AgentStatus
 * before deferring or installing so the tray can show progress, and it kills running tray
 * processes so the installer can replace their files. It returns true only after msiexec has been
 * started; every other path, including every caught error, returns false.
 */
using System.Net.Http.Json;
using Microsoft.Win32;
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Update;
using CaldeRen.Agent.Core.Config;

namespace CaldeRen.Agent;

/// <summary>
/// Самооновлення агента: завантаження MSI з перевіркою SHA-256 і тихий
/// запуск msiexec. Перед встановленням зупиняємо трей, щоб Windows
/// Installer не сварився на «Files in Use».
/// </summary>
public static class UpdateService
{
    public static async Task<bool> TryUpdateAsync(
        Microsoft.Extensions.Logging.ILogger logger, CancellationToken ct)
    {
        // Only the exact value "1" disables the check; any other value, or none, continues.
        if (Environment.GetEnvironmentVariable("CALDEREN_AGENT_NO_UPDATE") == "1")
            return false;

        // Overriding the URL also sets allowAnyHost, which IsValidManifest receives as its third
        // argument.
        bool allowAnyHost =
            Environment.GetEnvironmentVariable("CALDEREN_AGENT_UPDATE_URL") is not null;
        string url = Environment.GetEnvironmentVariable("CALDEREN_AGENT_UPDATE_URL")
                     ?? "https://updates.example/agent/latest.json";

        // One client serves both the manifest and the MSI, so the five-minute timeout also bounds
        // the whole download.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"LanreDor/{AgentVersionInfo.Current}");

        UpdateManifest? manifest;
        try
        {
            // Network and deserialization failures end the attempt at debug level; a null manifest
            // is passed on to IsValidManifest.
            manifest = await http.GetFromJsonAsync<UpdateManifest>(url, ct);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Манифест оновлень недоступний");
            return false;
        }
        if (!UpdateChecker.IsValidManifest(manifest, AgentVersionInfo.Current, allowAnyHost))
            return false;

        // MSI реєструє оновлену версію в Uninstall, але нова служба зʼявляється
        // лише після ПЕРЕзавантаження: без цієї перевірки агент щодня качав би
        // той самий MSI до ребуту.
        var installed = GetInstalledProductVersion();
        // Example: a registered 1.4.0 with a manifest of 1.4.0 or older takes the pending branch,
        // while a manifest of 1.5.0 goes on to download. If either version is missing or
        // unparsable, the comparison is skipped and the download proceeds.
        if (installed is not null && Version.TryParse(manifest!.Version, out var latest)
            && installed >= latest)
        {
            logger.LogInformation("Оновлення {Version} вже встановлено — завершиться після перезавантаження",
                manifest.Version);
            FileLog.Info($"Оновлення {manifest.Version} уже встановлено — завершиться після перезавантаження компʼютера");
            // The previous LastSuccessUtc and the configured subdomain are carried over so the
            // pending status does not erase them.
            new AgentStatus
            {
                State = "update_pending",
                Detail = $"Оновлення {manifest.Version} завершиться після перезавантаження компʼютера",
                Subdomain = AgentConfig.Load()?.Subdomain,
                LastSuccessUtc = AgentStatus.Load()?.LastSuccessUtc,
            }.Save();
            return false;
        }

        // The version becomes part of the MSI and log file names, so a value containing characters
        // such as a backslash or colon is refused.
        if (manifest!.Version?.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            logger.LogWarning("Некоректна версія в маніфесті оновлень — пропускаю");
            return false;
        }

        logger.LogInformation("Доступне оновлення {Version} — завантажую", manifest.Version);
        FileLog.Info($"Доступне оновлення {manifest.Version} — завантажую MSI");

        Directory.CreateDirectory(AgentPaths.UpdatesDir);
        // Files are named by version, so downloading the same version again overwrites the earlier
        // file through File.Create.
        string msiPath = Path.Combine(AgentPaths.UpdatesDir,
            $"LanreDor-Setup-{manifest.Version}.msi");
        try
        {
            // Both streams are closed at the end of this statement, so the file is complete and
            // released before its hash is read.
            await using (var dest = File.Create(msiPath))
            await using (var src = await http.GetStreamAsync(manifest.Url, ct))
                await src.CopyToAsync(dest, ct);

            // A mismatched file is deleted at once rather than left in the updates folder.
            if (!UpdateChecker.VerifySha256(msiPath, manifest.Sha256))
            {
                File.Delete(msiPath);
                logger.LogError("SHA-256 оновлення {Version} не зійшовся — відкинуто", manifest.Version);
                FileLog.Error($"SHA-256 оновлення {manifest.Version} не зійшовся — файл відкинуто");
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не вдалося завантажити оновлення {Version}", manifest.Version);
            // Best-effort removal of a partial file; a failing delete is swallowed.
            try { File.Delete(msiPath); } catch { }
            return false;
        }

        // This status is written before the tray is stopped and the installer runs, and it keeps
        // the last success time.
        new AgentStatus
        {
            State = "ok",
            Detail = $"Встановлюється оновлення {manifest.Version}…",
            Subdomain = AgentConfig.Load()?.Subdomain,
            LastSuccessUtc = AgentStatus.Load()?.LastSuccessUtc,
        }.Save();

        // Тихо зупиняємо трей (якщо жив), щоб інсталятор міг замінити його файли.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("LanreDorUI"))
        {
            try
            {
                // Kill throws if the process has already exited, and the empty catch absorbs that;
                // the wait is capped at five seconds per process.
                p.Kill();
                p.WaitForExit(5000);
                FileLog.Info($"Зупинено UI (PID {p.Id}) перед оновленням");
            }
            catch { }
            finally { p.Dispose(); }
        }

        Directory.CreateDirectory(AgentPaths.LogsDir);
        string msiLog = Path.Combine(AgentPaths.LogsDir, $"update-{manifest.Version}.log");
        // /qn runs without UI, /norestart suppresses a reboot and /l*v writes a verbose log to the
        // quoted path; the process is started without waiting for it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = $"/i \"{msiPath}\" /qn /norestart /l*v \"{msiLog}\"",
            UseShellExecute = false,
        });
        logger.LogInformation("msiexec запущено для {Version} — інсталятор перезапустить службу", manifest.Version);
        FileLog.Info($"msiexec запущено для {manifest.Version} — службу буде перезапущено інсталятором");
        return true;
    }

    /// <summary>Версія, зареєстрована інсталятором у Add/Remove Programs.</summary>
    private static Version? GetInstalledProductVersion()
    {
        string[] roots =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };
        foreach (string root in roots)
        {
            try
            {
                using var rk = Registry.LocalMachine.OpenSubKey(root);
                if (rk is null) continue;
                foreach (string name in rk.GetSubKeyNames())
                {
                    using var sub = rk.OpenSubKey(name);
                    // A subkey that fails to open or has no DisplayName fails this equality and is
                    // skipped.
                    if (sub?.GetValue("DisplayName") as string != "CaldeRen Agent") continue;
                    if (Version.TryParse(sub.GetValue("DisplayVersion") as string, out var v)) return v;
                }
            }
            catch { /* відмова в доступі — пропускаємо гілку */ }
        }
        return null;
    }
}
