/*
 * Runs one pairing flow. It confirms replacing any existing pairing, creates a fresh agent key,
 * and collects machine specs and a fingerprint. It registers these with the platform, shows the
 * returned user code as a QR image and as text, and polls until approval or expiry. On approval it
 * saves the config and an interim status, drops a trigger file for the service and tries to start
 * it. One CancellationTokenSource is shared: each new run cancels the previous one, and closing
 * the window cancels the current one.
 */
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows;
using QRCoder;
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Api;
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Security;
using CaldeRen.Agent.Core.Specs;

namespace CaldeRen.Agent.Pairing;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once per process. The config saved after pairing takes it as ApiBaseOverride only when
    /// the variable is set, so the service uses the same base.
    /// </summary>
    private static readonly string PairingBase =
        Environment.GetEnvironmentVariable("CALDEREN_AGENT_API_BASE") ?? "https://pairing.example";

    private const string ServiceName = "LanreDor";
    /// <summary>
    /// Replaced on every run of StartPairingAsync; only the latest run's token is live.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainWindow()
    {
        InitializeComponent();
        // Pairing starts automatically as soon as the window is shown, with no user action.
        Loaded += async (_, _) => await StartPairingAsync();
        // Cancelling here makes any pending delay or API call throw OperationCanceledException,
        // which StartPairingAsync swallows without touching the UI.
        Closed += (_, _) => _cts?.Cancel();
    }

    private async Task StartPairingAsync()
    {
        // Cancels a run still in progress (e.g. one still polling when Retry is clicked) so two
        // polls never run at once.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        RetryButton.Visibility = Visibility.Collapsed;

        try
        {
            var existing = AgentConfig.Load();
            // Only an existing config with IsPaired set triggers the warning; answering anything
            // but Yes closes the window before any key is touched.
            if (existing is { IsPaired: true })
            {
                if (MessageBox.Show(
                        $"Цей компʼютер уже звʼязано з організацією «{existing.Subdomain}».\n\n"
                        + "Продовжити і створити НОВЕ звʼязування? Старе перестане діяти.",
                        "CaldeRen Agent", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    Close();
                    return;
                }
            }

            // 1. Ключ агента
            SetStatus("Створення ключа безпеки...");
            // The old key under this name is removed before a new one is created, so a fresh
            // pairing never reuses the previous key pair.
            AgentKeyStore.Delete("CaldeRen.Agent.Key");
            var (key, storage) = AgentKeyStore.Create("CaldeRen.Agent.Key");
            using var _key = key;

            // 2. Характеристики
            SetStatus("Збір характеристик компʼютера...");
            var collector = new SpecsCollector();
            // Collection runs off the UI thread; the token only prevents the work from starting if
            // already cancelled.
            var specs = await Task.Run(collector.Collect, ct);
            var fingerprint = await Task.Run(collector.GetMachineFingerprint, ct);

            // 3. Старт парного звʼязування
            using var client = new CaldeRenApiClient(new Uri(PairingBase), new RequestSigner(key));
            SetStatus("Зʼєднання з платформою...");
            // The public key is sent as base64url-encoded SubjectPublicKeyInfo, alongside where
            // the key is stored and the machine identity.
            var start = await client.PairStartAsync(new PairStartRequest
            {
                PublicKey = Base64Url.Encode(key.ExportSubjectPublicKeyInfo()),
                KeyStorage = storage,
                AgentVersion = AgentVersionInfo.Current,
                Machine = new MachineInfo
                {
                    Hostname = specs.ComputerName,
                    MacAddress = specs.MacAddress,
                    Motherboard = specs.Motherboard,
                    Os = specs.Os,
                    Fingerprint = fingerprint,
                },
            }, ct);

            // The QR payload carries the user code behind a fixed prefix; the same code is also
            // shown as text for manual entry.
            ShowQr($"CALDEREN:PAIR:{start.UserCode}");
            CodeText.Text = start.UserCode;
            // Integer division: ExpiresIn 600 shows 10 minutes, and 90 shows 1.
            SetStatus($"Відскануйте QR-код камерою в картці пристрою CaldeRen. " +
                      $"Код діє {start.ExpiresIn / 60} хв.");

            // 4. Опитування
            var result = await PollAsync(client, start, ct);
            // Null means expiry (reported by the server or the local deadline), not failure;
            // errors arrive as exceptions instead.
            if (result is null)
            {
                SetStatus("Час дії коду вийшов. Натисніть «Новий код», щоб згенерувати ще один.");
                RetryButton.Visibility = Visibility.Visible;
                return;
            }

            // 5. Збереження і (якщо треба) запуск служби
            SetStatus("Збереження налаштувань...");
            // The pairing timestamp is taken locally in UTC at save time, not from the server.
            new AgentConfig
            {
                Subdomain = result.Subdomain,
                AgentUid = result.AgentUid,
                PairedAtUtc = DateTimeOffset.UtcNow,
                ApiBaseOverride = Environment.GetEnvironmentVariable("CALDEREN_AGENT_API_BASE") is not null
                    ? PairingBase : null,
            }.Save();
            AgentState.Delete();
            // Одразу показуємо трею стан, доки служба не надішле перший звіт.
            new AgentStatus
            {
                // "ok" shows the machine as paired until the service's first report replaces it.
                State = "ok",
                Detail = $"Звʼязано з «{result.Subdomain}» — чекаємо перший звіт служби",
                Subdomain = result.Subdomain,
            }.Save();
            // Файл-тригер, щоб служба надіслала звіт одразу.
            try
            {
                // Failures creating the trigger are ignored, so pairing still counts as done even
                // if the service only reports later.
                Directory.CreateDirectory(AgentPaths.IpcDir);
                File.WriteAllText(AgentPaths.ReportTriggerFile, DateTimeOffset.UtcNow.ToString("O"));
            }
            catch { }

            // The result only changes the wording; pairing is already saved whether or not the
            // service starts.
            var started = TryStartService();
            SetStatus(started
                ? $"✅ Готово! Компʼютер звʼязано з організацією «{result.Subdomain}». "
                  + "Служба CaldeRen Agent запущена — характеристики оновляться протягом кількох хвилин."
                : $"✅ Компʼютер звʼязано з організацією «{result.Subdomain}». "
                  + "Службу CaldeRen Agent буде запущено при наступному ввімкненні компʼютера.");
            CloseButton.Content = "Готово";
        }
        catch (OperationCanceledException) { }
        catch (CaldeRenApiException ex)
        {
            // Platform errors are labelled separately from all other exceptions; both leave Retry
            // visible.
            SetStatus($"Помилка платформи: {ex.Message}");
            RetryButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            SetStatus($"Помилка: {ex.Message}");
            RetryButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns the approved response, or null on expiry. Any status other than approved, slow_down
    /// or expired (such as pending) keeps polling.
    /// </summary>
    private async Task<PairPollResponse?> PollAsync(
        CaldeRenApiClient client, PairStartResponse start, CancellationToken ct)
    {
        // Enforces a 3-second floor: a server Interval of 0 or 1 still waits 3 s.
        var interval = TimeSpan.FromSeconds(Math.Max(start.Interval, 3));
        // The deadline is measured from when polling begins, not from when the server issued the
        // code.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);

        while (DateTimeOffset.UtcNow < deadline)
        {
            // The wait comes before each request, so the first poll happens one interval after the
            // code is shown; a poll can also land just after the deadline.
            await Task.Delay(interval, ct);
            var r = await client.PairPollAsync(new PairPollRequest { DeviceCode = start.DeviceCode }, ct);

            switch (r.Status)
            {
                case "approved":
                    return r;
                case "slow_down":
                    // Back-off accumulates: a starting interval of 5 s becomes 10 s after one
                    // slow_down and 15 s after two.
                    interval += TimeSpan.FromSeconds(5);
                    break;
                case "expired":
                    return null;
                // "pending" — продовжуємо
            }
        }
        // Reached when the local deadline passes without approval; the caller treats this the same
        // as expired.
        return null;
    }

    private void ShowQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(10);

        var image = new System.Windows.Media.Imaging.BitmapImage();
        using var ms = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the whole PNG during EndInit, which is why disposing the stream when the
        // method returns does not break the image.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        // Freezing makes the bitmap read-only, so WPF can share it across threads.
        image.Freeze();
        QrImage.Source = image;
    }

    private static bool TryStartService()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Start is only requested from Stopped or StopPending; for any other state the current
            // status is just reported.
            if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                sc.Start();
                // If Running is not reached within 15 s this throws a timeout, which the catch
                // turns into false.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    private void SetStatus(string text) => StatusText.Text = text;

    /// <summary>
    /// Retry reruns the whole flow, including a new key and a new code.
    /// </summary>
    private async void OnRetryClick(object sender, RoutedEventArgs e) => await StartPairingAsync();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
