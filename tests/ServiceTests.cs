/*
 * End-to-end tests that run the service as a separate process against the shared stub, each in its
 * own data folder. The service is observed only through the files it writes: status, state, config
 * and log. Each test kills the service tree in finally, so a failed wait does not leave it
 * running.
 */
using CaldeRen.Agent.Core;
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Security;
using CaldeRen.Agent.Core.Specs;

namespace CaldeRen.Agent.Tests;

/// <summary>The service's cycle against the platform stand-in, the service run as its own process.</summary>
[Collection("platform")]
public sealed class ServiceTests(PlatformFixture platform) : AgentTestBase
{
    [Fact]
    public void Unpaired_service_publishes_not_paired_and_logs()
    {
        // The trigger is written before start, so the first cycle runs at once.
        WriteTrigger();
        using var service = Harness.StartService();
        try
        {
            Harness.WaitForStatus("not_paired", "Компʼютер не звʼязано");
            Assert.Contains("запущено", File.ReadAllText(Path.Combine(AgentPaths.LogsDir, "agent.log")));
        }
        finally { service.Kill(true); }
    }

    [Fact]
    public async Task Pairing_is_pending_until_approved_then_gives_subdomain_and_uid()
    {
        // Pairing runs in the test process; no service is started here.
        var config = await PairAsync(platform);

        Assert.Equal("acme", AgentConfig.Load()!.Subdomain);
        Assert.False(string.IsNullOrEmpty(config.AgentUid));
        Assert.True(config.IsPaired);
    }

    [Fact]
    public async Task First_cycle_reports_and_saves_hash_next_sends_heartbeat()
    {
        await PairAsync(platform);
        using var service = Harness.StartService();
        try
        {
            // The test computes the hash with the same collector on the same machine, so it must
            // equal the hash the service saves after its first report.
            string hash = new SpecsCollector().Collect().ComputeHash();
            Harness.WaitFor(() => AgentState.Load().LastSpecsHash == hash);

            // The second cycle sees unchanged specs and should report no change instead of a full
            // report.
            WriteTrigger();
            Harness.WaitForStatus("ok", "Конфігурація без змін");
        }
        finally { service.Kill(true); }
    }

    [Fact]
    public async Task Revoked_agent_wipes_config_state_and_key()
    {
        var config = await PairAsync(platform);
        using var service = Harness.StartService();
        try
        {
            Harness.WaitForStatus("ok", "");
            // After revocation, the next triggered cycle must find the agent unknown to the
            // platform.
            platform.Post("stub/revoke", new { agent_uid = config.AgentUid });
            WriteTrigger();
            Harness.WaitForStatus("not_paired", "");

            Assert.Null(AgentConfig.Load());
            Assert.Null(AgentState.Load().LastSpecsHash);
            Assert.Null(AgentKeyStore.TryOpen(config.KeyName));
        }
        finally { service.Kill(true); }
    }

    [Fact]
    public async Task Clock_skew_saves_corrected_offset_and_next_request_is_accepted()
    {
        await PairAsync(platform);
        // A saved offset of 3600 seconds shifts the service's request time by an hour; the test
        // expects the service to correct it to within 60 seconds.
        new AgentState { ClockOffsetSeconds = 3600 }.Save();
        using var service = Harness.StartService();
        try
        {
            Harness.WaitFor(() => Math.Abs(AgentState.Load().ClockOffsetSeconds) < 60);
            // The skewed first attempt must not be recorded as a success.
            Assert.Null(AgentStatus.Load()?.LastSuccessUtc);

            WriteTrigger();
            Harness.WaitForStatus("ok", "");
        }
        finally { service.Kill(true); }
    }
}
