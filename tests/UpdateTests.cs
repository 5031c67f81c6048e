/*
 * Calls UpdateService.TryUpdateAsync inside the test process against the stub, which serves
 * UpdatesDir. The constructor points the update URL at the stub's latest.json, puts the repository
 * stubs folder first on PATH so that an msiexec.exe found there is run, and writes the payload the
 * stub serves as agent.msi. Each test writes a manifest and then runs one update attempt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CaldeRen.Agent.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldeRen.Agent.Tests;

/// <summary>UpdateService against the stand-ins for the update host and Windows Installer.</summary>
[Collection("platform")]
public sealed class UpdateTests : AgentTestBase
{
    private static readonly byte[] Msi = "MSI stand-in payload"u8.ToArray();
    private readonly PlatformFixture _platform;

    public UpdateTests(PlatformFixture platform)
    {
        _platform = platform;
        Environment.SetEnvironmentVariable("CALDEREN_AGENT_UPDATE_URL", new Uri(platform.Base, "updates/latest.json").ToString());
        Environment.SetEnvironmentVariable("PATH",
            Harness.RepoPath("stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        File.WriteAllBytes(Path.Combine(platform.UpdatesDir, "agent.msi"), Msi);
    }

    private Task<bool> UpdateAsync(string version, string sha256)
    {
        // The anonymous type's property names give the manifest's JSON keys version, url and
        // sha256.
        File.WriteAllText(Path.Combine(_platform.UpdatesDir, "latest.json"), JsonSerializer.Serialize(new
        {
            version,
            url = new Uri(_platform.Base, "updates/agent.msi").ToString(),
            sha256,
        }));
        return UpdateService.TryUpdateAsync(NullLogger.Instance, default);
    }

    [Fact]
    public async Task Newer_update_with_matching_hash_starts_msiexec()
    {
        // Convert.ToHexString gives uppercase hex, which the check accepts.
        Assert.True(await UpdateAsync("9.0.0", Convert.ToHexString(SHA256.HashData(Msi))));

        // The download is saved under the data folder with the version in its file name.
        string msi = Path.Combine(AgentPaths.UpdatesDir, "LanreDor-Setup-9.0.0.msi");
        string log = Path.Combine(AgentPaths.LogsDir, "update-9.0.0.log");
        Assert.Equal(Msi, File.ReadAllBytes(msi));
        Harness.WaitFor(() => File.Exists(log));
        // The test expects the log to hold exactly the installer command line that was run.
        Assert.Equal($"msiexec.exe /i {msi} /qn /norestart /l*v {log}", File.ReadAllText(log).Trim());
        Assert.StartsWith("Встановлюється оновлення 9.0.0", AgentStatus.Load()!.Detail);
    }

    [Fact]
    public async Task Hash_mismatch_deletes_the_download_and_installs_nothing()
    {
        // A digest that differs from the payload's must reject the download.
        Assert.False(await UpdateAsync("9.0.0", new string('0', 64)));

        Assert.Empty(Directory.GetFiles(AgentPaths.UpdatesDir));
        // No update log means the installer was never launched.
        Assert.False(Directory.Exists(AgentPaths.LogsDir) && Directory.GetFiles(AgentPaths.LogsDir, "update-*").Length > 0);
    }

    [Fact]
    public async Task Update_that_is_not_newer_downloads_nothing()
    {
        Assert.False(await UpdateAsync(AgentVersionInfo.Current, Convert.ToHexString(SHA256.HashData(Msi))));

        // The check stops before any download, so the updates folder is never created.
        Assert.False(Directory.Exists(AgentPaths.UpdatesDir));
    }
}
