/*
 * Runs the platform stub as its own dotnet process on a free loopback port and gives the tests
 * helpers to pair an agent, start the service process and poll for conditions. One PlatformFixture
 * is shared by every class in the "platform" collection, so the stub's pairing and revocation
 * state carries across tests. AgentTestBase gives each test a fresh data folder through an
 * environment variable that child processes inherit. Tests run one at a time because they share
 * process-wide environment variables and the single stub. A test that needs a paired agent calls
 * PairAsync before StartService.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Api;
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Security;
using CaldeRen.Agent.Core.Specs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeRen.Agent.Tests;

/// <summary>The platform stand-in on a free loopback port, serving an updates folder.</summary>
public sealed class PlatformFixture : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public PlatformFixture()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped right away so the
        // stub can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        UpdatesDir = Directory.CreateTempSubdirectory("calderen-updates").FullName;
        // The stand-in runs from its own output folder, which mirrors this one.
        string output = Path.GetRelativePath(Harness.RepoPath("tests"), AppContext.BaseDirectory);
        // The path is absolute, and Path.Combine inside Harness.Start returns an absolute second
        // argument unchanged.
        _process = Harness.Start(Path.Combine(Harness.RepoPath("stubs/platform"), output, "PlatformStub.dll"),
            $"--urls {Base} --updates {UpdatesDir}");
        Harness.WaitFor(() =>
        {
            // A 401 from the config endpoint shows the stub is listening and rejecting the
            // unsigned request. A refused connection surfaces as AggregateException from .Result
            // and counts as not ready yet.
            try { return _http.GetAsync(new Uri(Base, "api/agent/config")).Result.StatusCode == HttpStatusCode.Unauthorized; }
            catch (AggregateException) { return false; }
        });
    }

    public Uri Base { get; }
    public string UpdatesDir { get; }

    /// <summary>Calls one of the stand-in's own endpoints (approve, revoke).</summary>
    public void Post(string path, object body)
        => _http.PostAsJsonAsync(new Uri(Base, path), body).Result.EnsureSuccessStatusCode();

    public void Dispose()
    {
        // Kills the whole process tree, not only the dotnet host.
        _process.Kill(true);
        _http.Dispose();
    }
}

/// <summary>
/// Binds PlatformFixture to every class marked [Collection("platform")], which receives one shared
/// instance.
/// </summary>
[CollectionDefinition("platform")]
public sealed class PlatformCollection : ICollectionFixture<PlatformFixture>;

/// <summary>Each test gets its own data folder; the service started here inherits it.</summary>
public abstract class AgentTestBase
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty temp folder.
    /// </summary>
    protected AgentTestBase()
        => Environment.SetEnvironmentVariable("CALDEREN_AGENT_DATA_DIR",
            Directory.CreateTempSubdirectory("calderen-agent").FullName);

    /// <summary>
    /// Tests call this before waiting on a status, to prompt the running service into another
    /// cycle.
    /// </summary>
    protected static void WriteTrigger()
    {
        Directory.CreateDirectory(AgentPaths.IpcDir);
        File.WriteAllText(AgentPaths.ReportTriggerFile, "test");
    }

    /// <summary>The pairing window's steps through Core, with the stand-in approving the code.</summary>
    protected static async Task<AgentConfig> PairAsync(PlatformFixture platform)
    {
        // Removes any key left under this name by an earlier test, so Create starts from nothing.
        AgentKeyStore.Delete("CaldeRen.Agent.Key");
        var (key, storage) = AgentKeyStore.Create("CaldeRen.Agent.Key");
        // The key handle is released when pairing ends; the service later reopens it by name.
        using var _key = key;
        var collector = new SpecsCollector();
        var specs = collector.Collect();
        using var client = new CaldeRenApiClient(platform.Base, new RequestSigner(key));
        var start = await client.PairStartAsync(new PairStartRequest
        {
            PublicKey = Base64Url.Encode(key.ExportSubjectPublicKeyInfo()),
            KeyStorage = storage,
            AgentVersion = AgentVersionInfo.Current,
            Machine = new MachineInfo { Hostname = specs.ComputerName, Os = specs.Os, Fingerprint = collector.GetMachineFingerprint() },
        }, default);
        var poll = new PairPollRequest { DeviceCode = start.DeviceCode };
        // Before approval the stub must answer pending for this device code.
        Assert.Equal("pending", (await client.PairPollAsync(poll, default)).Status);

        // Approves by the user code shown to the user; the subdomain given here is what the tests
        // later read from the saved config.
        platform.Post("stub/approve", new { user_code = start.UserCode, subdomain = "acme" });
        var result = await client.PairPollAsync(poll, default);
        Assert.Equal("approved", result.Status);
        var config = new AgentConfig
        {
            Subdomain = result.Subdomain,
            AgentUid = result.AgentUid,
            PairedAtUtc = DateTimeOffset.UtcNow,
            ApiBaseOverride = platform.Base.ToString(),
        };
        config.Save();
        // Clearing state leaves no saved specs hash, so the service's first cycle sends a full
        // report.
        AgentState.Delete();
        WriteTrigger();
        return config;
    }
}

public static class Harness
{
    /// <summary>Starts a built program (relative: beside the tests), its output read and dropped.</summary>
    public static Process Start(string dll, string arguments, params (string Name, string Value)[] env)
    {
        // Both streams are redirected and read asynchronously with no handlers, so the child never
        // blocks on a full pipe and its output is discarded. Extra variables are added on top of
        // the inherited environment.
        var psi = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {arguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in env) psi.Environment[name] = value;
        var process = Process.Start(psi)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>The service as Program.cs hosts it, with no start-up jitter and no self-update.</summary>
    public static Process StartService()
        => Start("LanreDor.dll", "", ("CALDEREN_AGENT_STARTUP_MAX_JITTER_MINUTES", "0"),
            ("CALDEREN_AGENT_NO_UPDATE", "1"));

    /// <summary>
    /// Checks the condition at least once, then every 100 ms, and throws TimeoutException once the
    /// deadline has passed.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time");
            Thread.Sleep(100);
        }
    }

    /// <summary>Waits for the status file to show this state and detail.</summary>
    public static void WaitForStatus(string state, string detailStart)
        => WaitFor(() => AgentStatus.Load() is { } s && s.State == state && s.Detail.StartsWith(detailStart));

    /// <summary>Finds a file of the repository above the test output.</summary>
    public static string RepoPath(string relative)
    {
        // Walks up from the test output. If no ancestor holds the path, Parent becomes null at the
        // root and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Path.Exists(Path.Combine(dir.FullName, relative))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }
}
