#:project ../src/CaldeRen.Agent.Core/CaldeRen.Agent.Core.csproj
#:property PublishAot=false
// The pairing window's steps (MainWindow.StartPairingAsync) through Core, for a run away from Windows,
// where WPF is not there: key, specs, pair start, the code to approve, polling, then config, status and
// the trigger file that wakes the service. Run with CALDEREN_AGENT_API_BASE and CALDEREN_AGENT_DATA_DIR
// set as the README says, and approve the printed code on the platform stand-in.
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Api;
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Security;
using CaldeRen.Agent.Core.Specs;

string apiBase = Environment.GetEnvironmentVariable("CALDEREN_AGENT_API_BASE")!;
AgentKeyStore.Delete("CaldeRen.Agent.Key");
var (key, storage) = AgentKeyStore.Create("CaldeRen.Agent.Key");
using var _key = key;
var collector = new SpecsCollector();
var specs = collector.Collect();
using var client = new CaldeRenApiClient(new Uri(apiBase), new RequestSigner(key));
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
        Fingerprint = collector.GetMachineFingerprint(),
    },
}, default);
Console.WriteLine($"CALDEREN:PAIR:{start.UserCode} — code {start.UserCode}, valid {start.ExpiresIn / 60} min");

PairPollResponse result;
do
{
    await Task.Delay(TimeSpan.FromSeconds(Math.Max(start.Interval, 3)));
    result = await client.PairPollAsync(new PairPollRequest { DeviceCode = start.DeviceCode }, default);
} while (result.Status is "pending" or "slow_down");
if (result.Status != "approved") { Console.WriteLine(result.Status); return 1; }

new AgentConfig
{
    Subdomain = result.Subdomain,
    AgentUid = result.AgentUid,
    PairedAtUtc = DateTimeOffset.UtcNow,
    ApiBaseOverride = apiBase,
}.Save();
AgentState.Delete();
new AgentStatus { State = "ok", Detail = $"Звʼязано з «{result.Subdomain}» — чекаємо перший звіт служби", Subdomain = result.Subdomain }.Save();
Directory.CreateDirectory(AgentPaths.IpcDir);
File.WriteAllText(AgentPaths.ReportTriggerFile, DateTimeOffset.UtcNow.ToString("O"));
Console.WriteLine($"Paired with «{result.Subdomain}», agent {result.AgentUid}");
return 0;
