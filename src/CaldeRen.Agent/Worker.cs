/*
 * Runs the agent's periodic loop as a hosted background service. ExecuteAsync publishes a starting
 * status and waits 60 seconds plus random jitter. It then repeats three steps: ensure the tray is
 * running, run one cycle, and sleep for the delay chosen by the cycle or by the error handling.
 * Each cycle signs requests with the stored key and sends a heartbeat carrying the hash of the
 * collected specs; a full report goes out only when the hash differs from the saved one or the
 * server asks for it. Errors map to a growing backoff, a clock-offset correction, a pairing wipe
 * or a 24-hour pause. Trigger files in the IPC folder cut any sleep short through a shared
 * TaskCompletionSource.
 */
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Api;
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Security;
using CaldeRen.Agent.Core.Specs;
using CaldeRen.Agent.Core.Update;

namespace CaldeRen.Agent;

/// <summary>
/// Основний цикл агента: jitter → heartbeat з хешем → повний звіт,
/// якщо хеш змінився або сервер запросив → дочитати інтервал звітів з
/// серверного config. Будь-яка помилка → backoff 5 хв…6 год; сон 24 год
/// при обмеженні доступу (402/403).
/// </summary>
public sealed class Worker : BackgroundService
{
    /// <summary>Пауза, поки компʼютер не звʼязано — щоб перевірити привʼязку без чекання 12 годин.</summary>
    private static readonly TimeSpan NotPairedRetry = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returned for 402 and 403 responses.
    /// </summary>
    private static readonly TimeSpan SuspendedSleep = TimeSpan.FromHours(24);
    /// <summary>
    /// NextBackoff starts here and doubles up to MaxBackoff; the loop resets it after every cycle
    /// that returns normally.
    /// </summary>
    private static readonly TimeSpan MinBackoff = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);

    private readonly ILogger<Worker> _logger;
    private FileSystemWatcher? _triggerWatcher;
    /// <summary>
    /// Default until a server config supplies a valid value; only ReadIntervalAsync changes it.
    /// </summary>
    private TimeSpan _reportInterval = TimeSpan.FromHours(12);
    private TimeSpan _backoff = MinBackoff;
    /// <summary>
    /// Server time minus local time, given to every RequestSigner. It is loaded from AgentState
    /// after the initial sleep and updated on clock_skew.
    /// </summary>
    private TimeSpan _clockOffset = TimeSpan.Zero;
    /// <summary>
    /// Volatile because the watcher callback completes it on another thread while SleepAsync reads
    /// and replaces it.
    /// </summary>
    private volatile TaskCompletionSource _wake = NewWake();

    public Worker(ILogger<Worker> logger) => _logger = logger;

    /// <summary>
    /// Asynchronous continuations stop TrySetResult in the watcher callback from running the main
    /// loop inline on the watcher's thread.
    /// </summary>
    private static TaskCompletionSource NewWake()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        FileLog.Info($"CaldeRen Agent {AgentVersionInfo.Current} запущено");
        StartTriggerWatcher();
        // Published before the first sleep so the tray has a state to show straight away.
        PublishStatus(AgentConfig.Load() is { IsPaired: true } ? "ok" : "not_paired",
            "Служба запущена, чекаю на привʼязку або перший цикл");
        TrayLauncher.EnsureTrayRunning(_logger);

        // Example: with the default 10-minute jitter limit, the first cycle starts between 60 and
        // 660 seconds after startup.
        var delay = TimeSpan.FromSeconds(60) + Jitter();
        _logger.LogInformation("Початкова пауза {Delay}", delay);
        if (!await SleepAsync(delay, ct)) return;

        // Loaded here so a correction saved by an earlier run applies to the first signed request.
        _clockOffset = TimeSpan.FromSeconds(AgentState.Load().ClockOffsetSeconds);

        while (!ct.IsCancellationRequested)
        {
            // Якщо хтось закрив трей в активній сесії — перепідіймаємо.
            TrayLauncher.EnsureTrayRunning(_logger);
            TimeSpan nextDelay;
            try
            {
                nextDelay = await RunCycleAsync(ct);
                // Not-paired and missing-key cycles return normally too, so they also reset the
                // backoff and let the update check run.
                _backoff = MinBackoff;
                await MaybeCheckUpdateAsync(ct);
            }
            catch (CaldeRenApiException ex)
            {
                nextDelay = HandleApiError(ex);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the host token ends the loop; an HttpClient timeout, which
                // also surfaces as a cancellation exception, falls to the general handler and
                // backs off.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Цикл не вдався");
                FileLog.Warn("Цикл не вдався: " + ex.Message);
                nextDelay = NextBackoff();
            }

            // A trigger file can shorten this sleep; cancellation ends the loop.
            if (!await SleepAsync(nextDelay, ct)) break;
        }
    }

    /// <summary>Виконує один цикл і повертає паузу до наступного.</summary>
    private async Task<TimeSpan> RunCycleAsync(CancellationToken ct)
    {
        // A missing or unpaired config returns normally instead of throwing, so the backoff does
        // not grow.
        var config = AgentConfig.Load();
        if (config is null || !config.IsPaired)
        {
            _logger.LogInformation("Агент не звʼязано — чекаю на привʼязку");
            PublishStatus("not_paired", "Компʼютер не звʼязано з платформою");
            return NotPairedRetry;
        }

        // A paired config whose key has vanished waits one hour and leaves the config in place.
        using var key = AgentKeyStore.TryOpen(config.KeyName);
        if (key is null)
        {
            _logger.LogError("Ключ {KeyName} відсутній у CNG store, хоча конфіг є", config.KeyName);
            FileLog.Error($"Ключ {config.KeyName} не знайдено — привʼязку треба повторити");
            PublishStatus("error", "Ключ безпеки зник із системи — повторіть звʼязування", config.Subdomain);
            return TimeSpan.FromHours(1);
        }
        var signer = new RequestSigner(key, config.AgentUid) { ClockOffset = _clockOffset };
        using var client = new CaldeRenApiClient(config.ApiBase(), signer);

        // An empty collection is treated as a failure: its hash would otherwise overwrite the last
        // good state. It throws, so the loop's catch backs off and the backoff keeps doubling.
        var specs = new SpecsCollector().Collect();
        if (specs.IsEmpty)
        {
            _logger.LogWarning("WMI не віддав жодного поля — пропускаю цикл");
            FileLog.Warn("Збір характеристик не дав жодного поля (пошкоджений WMI?)");
            throw new InvalidOperationException("WMI не віддав жодного поля");
        }
        string hash = specs.ComputeHash();

        var state = AgentState.Load();
        // The saved hash changes only after a successful report, so a report that failed last time
        // is sent again.
        bool hashChanged = state.LastSpecsHash != hash;

        if (!hashChanged)
        {
            // Any heartbeat status other than report_requested counts as success; report_requested
            // falls through to the full report below.
            var beat = await client.HeartbeatAsync(new HeartbeatRequest { SpecsHash = hash }, ct);
            if (beat.Status != "report_requested")
            {
                _logger.LogInformation("Heartbeat OK, конфігурація без змін");
                PublishStatus("ok", "Конфігурація без змін", config.Subdomain, success: true);
                return await ReadIntervalAsync(client, ct);
            }
            _logger.LogInformation("Сервер запросив повний звіт");
        }

        var report = new ReportRequest
        {
            AgentVersion = AgentVersionInfo.Current,
            CollectedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            SpecsHash = hash,
            Specs = specs,
        };
        var result = await client.ReportAsync(report, ct);
        // If ReportAsync throws, these lines are skipped, the old hash stays, and the next cycle
        // reports again.
        state.LastSpecsHash = hash;
        state.LastReportUtc = DateTimeOffset.UtcNow;
        state.Save();

        // A null or empty ChangedFields prints a placeholder word instead of an empty list.
        string changed = result.ChangedFields is { Length: > 0 }
            ? string.Join(", ", result.ChangedFields) : "немає";
        _logger.LogInformation("Звіт надіслано, змінені поля: {Changed}", changed);
        FileLog.Info("Звіт надіслано, змінені поля: " + changed);
        PublishStatus("ok", $"Звіт надіслано (змінені поля: {changed})",
            config.Subdomain, success: true);
        return await ReadIntervalAsync(client, ct);
    }

    /// <summary>Інтервал звітів з серверного config; env override — лише для тестів.</summary>
    private async Task<TimeSpan> ReadIntervalAsync(CaldeRenApiClient client, CancellationToken ct)
    {
        try
        {
            var cfg = await client.GetConfigAsync(ct);
            // Only 1 to 168 hours is accepted. For example, 24 sets a daily interval, while 0 or
            // 200 keeps the previous value; a failed request also keeps it.
            if (cfg.ReportIntervalHours is > 0 and <= 168)
                _reportInterval = TimeSpan.FromHours(cfg.ReportIntervalHours);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не вдалося прочитати config — лишаю інтервал {Interval}", _reportInterval);
        }

        // The minutes override is returned without touching _reportInterval; for example, 5 gives
        // a five-minute cycle while the server value stays cached.
        string? env = Environment.GetEnvironmentVariable("CALDEREN_AGENT_INTERVAL_MINUTES");
        if (int.TryParse(env, out int minutes) && minutes > 0)
            return TimeSpan.FromMinutes(minutes);
        return _reportInterval;
    }

    /// <summary>
    /// Checks the error code first, then the HTTP status. An unhandled code, or clock_skew without
    /// a server date, falls through to the status switch.
    /// </summary>
    private TimeSpan HandleApiError(CaldeRenApiException ex)
    {
        switch (ex.ErrorCode)
        {
            case "agent_unknown":
                // Сервер не знає цей agent_uid → стерти привʼязку і чекати нової.
                _logger.LogWarning("Сервер не знає цього агента — стираю привʼязку");
                FileLog.Warn("agent_unknown: привʼязку відкликано на сервері, стираю конфіг і ключ");
                WipePairing();
                PublishStatus("not_paired", "Привʼязку відкликано на платформі");
                return NotPairedRetry;

            case "clock_skew":
                if (ex.ServerDate is { } serverNow)
                {
                    // Example: server 12:00:30 against local 12:00:00 gives +30 seconds, which is
                    // saved to state and used by the next signer after a one-minute retry.
                    _clockOffset = serverNow - DateTimeOffset.UtcNow;
                    var st = AgentState.Load();
                    st.ClockOffsetSeconds = _clockOffset.TotalSeconds;
                    st.Save();
                    _logger.LogWarning("Годинник розсинхронізовано, корекція {Offset:c}", _clockOffset);
                    return TimeSpan.FromMinutes(1);
                }
                break;

            case "bad_signature":
            // Signature and replay errors keep the pairing and use the ordinary backoff.
            case "nonce_replayed":
                _logger.LogWarning("Помилка підпису ({Code}) — повтор із бекофом", ex.ErrorCode);
                return NextBackoff();
        }

        switch (ex.StatusCode)
        {
            case System.Net.HttpStatusCode.PaymentRequired:
            case System.Net.HttpStatusCode.Forbidden:
                _logger.LogWarning("Доступ обмежено ({Status}): {Message} — сон 24 год",
                    (int)ex.StatusCode, ex.Message);
                FileLog.Warn($"HTTP {(int)ex.StatusCode}: {ex.Message} — сон 24 год");
                PublishStatus("blocked", ex.Message);
                return SuspendedSleep;

            case System.Net.HttpStatusCode.TooManyRequests:
                // The server's Retry-After wins; without it, the normal backoff step is used.
                var wait = ex.RetryAfter ?? NextBackoff();
                _logger.LogWarning("Rate limit — чекаю {Wait}", wait);
                return wait;

            default:
                _logger.LogWarning("HTTP {Status} {Code}: {Message}",
                    (int)ex.StatusCode, ex.ErrorCode, ex.Message);
                FileLog.Warn($"HTTP {(int)ex.StatusCode} {ex.ErrorCode}: {ex.Message}");
                // Any other status is shown to the tray as a connection error.
                PublishStatus("error", "Помилка звʼязку з платформою: " + ex.Message);
                return NextBackoff();
        }
    }

    private void WipePairing()
    {
        // The key name is read before the config is deleted; deleting the config first would fall
        // back to the default key name and leave a differently named key in place.
        AgentKeyStore.Delete(AgentConfig.Load()?.KeyName ?? "CaldeRen.Agent.Key");
        AgentConfig.Delete();
        AgentState.Delete();
    }

    private TimeSpan NextBackoff()
    {
        // Returns the current step and then doubles it with a cap: 5, 10, 20, 40, 80, 160 and 320
        // minutes, then 360 minutes on every later call.
        var current = _backoff;
        _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));
        return current;
    }

    private static TimeSpan Jitter()
    {
        int max = 10;
        if (int.TryParse(Environment.GetEnvironmentVariable("CALDEREN_AGENT_STARTUP_MAX_JITTER_MINUTES"),
                out int env) && env >= 0)
            max = env;
        // Yields 0 to max*60 seconds inclusive; the variable replaces the 10-minute limit when it
        // parses to zero or more, and 0 removes the jitter.
        return TimeSpan.FromSeconds(Random.Shared.Next(0, max * 60 + 1));
    }

    /// <summary>Раз на добу перевіряє й качає оновлення агента.</summary>
    private async Task MaybeCheckUpdateAsync(CancellationToken ct)
    {
        try
        {
            var st = AgentState.Load();
            if (st.LastUpdateCheckUtc is { } last
                && DateTimeOffset.UtcNow - last < UpdateChecker.CheckInterval)
                return;
            // The timestamp is saved before the attempt, so a failed or declined update still
            // waits a full CheckInterval.
            st.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            st.Save();
            await UpdateService.TryUpdateAsync(_logger, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Перевірка оновлень не вдалася");
        }
    }

    /// <summary>Публікує стан для tray-додатка.</summary>
    private void PublishStatus(string state, string detail, string? subdomain = null,
        bool success = false)
    {
        var prev = AgentStatus.Load();
        new AgentStatus
        {
            State = state,
            Detail = detail,
            Subdomain = subdomain ?? AgentConfig.Load()?.Subdomain,
            LastSuccessUtc = success ? DateTimeOffset.UtcNow : prev?.LastSuccessUtc,
        }.Save();
    }

    /// <summary>Вотчер тригерів: трей пише файл — служба будить цикл миттєво.</summary>
    private void StartTriggerWatcher()
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.IpcDir);
            // A trigger written while the service was down raises no watcher event, so it is
            // consumed here and pre-completes the wake source; the initial sleep then returns
            // immediately.
            if (File.Exists(AgentPaths.ReportTriggerFile))
            {
                try { File.Delete(AgentPaths.ReportTriggerFile); } catch { }
                _wake.TrySetResult();
            }
            _triggerWatcher = new FileSystemWatcher(AgentPaths.IpcDir, "*.trigger")
            {
                EnableRaisingEvents = true,
            };
            // Created and Changed can both fire for one file; completing an already completed
            // source is a no-op.
            FileSystemEventHandler handler = (_, e) =>
            {
                try { File.Delete(e.FullPath); } catch { }
                FileLog.Info("Отримано тригер із трею — позачерговий цикл");
                _wake.TrySetResult();
            };
            _triggerWatcher.Created += handler;
            _triggerWatcher.Changed += handler;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не вдалося запустити вотчер тригера");
        }
    }

    /// <summary>
    /// Чекає `delay`, але будиться на тригер-подію — позачерговий цикл
    /// після привʼязування чи з меню трею.
    /// </summary>
    private async Task<bool> SleepAsync(TimeSpan delay, CancellationToken ct)
    {
        // The source is captured before waiting. A trigger that arrives during a cycle leaves it
        // completed, so the next sleep returns at once and an extra cycle runs.
        var wake = _wake;
        try
        {
            var done = await Task.WhenAny(Task.Delay(delay, ct), wake.Task);
            // Only a consumed source is swapped for a fresh one; after a timeout the uncompleted
            // source is reused.
            if (done == wake.Task) _wake = NewWake();
            // A cancelled delay completes inside WhenAny rather than throwing, so cancellation is
            // read from the token and reported as false.
            return !ct.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public override void Dispose()
    {
        // Disposing the watcher stops trigger events once the service shuts down.
        _triggerWatcher?.Dispose();
        base.Dispose();
    }
}
