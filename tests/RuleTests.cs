/*
 * Unit tests of Core rules that need no processes: update manifest checks, the file SHA-256 check,
 * choice of API base, the paired flag and the machine specs hash. The manifest test varies one
 * field at a time from a valid default, so each false result is caused by that field alone.
 */
using CaldeRen.Agent.Core.Config;
using CaldeRen.Agent.Core.Specs;
using CaldeRen.Agent.Core.Update;

namespace CaldeRen.Agent.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// 64 hex characters, the shape of a SHA-256 hex digest.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private static UpdateManifest Manifest(string version = "1.2.0", string url = "https://updates.example/a.msi",
        string sha = Sha) => new() { Version = version, Url = url, Sha256 = sha };

    [Fact]
    public void Manifest_must_be_newer_on_the_update_host_with_a_sha256()
    {
        Assert.True(UpdateChecker.IsValidManifest(Manifest(), "1.1.9", false));
        Assert.False(UpdateChecker.IsValidManifest(null, "1.1.9", false));
        // An equal version is refused: the manifest must be strictly newer.
        Assert.False(UpdateChecker.IsValidManifest(Manifest(), "1.2.0", false));
        // A version string that does not parse is refused.
        Assert.False(UpdateChecker.IsValidManifest(Manifest(version: "next"), "1.1.9", false));
        Assert.False(UpdateChecker.IsValidManifest(Manifest(url: "http://updates.example/a.msi"), "1.1.9", false));
        Assert.False(UpdateChecker.IsValidManifest(Manifest(url: "https://elsewhere.example/a.msi"), "1.1.9", false));
        Assert.True(UpdateChecker.IsValidManifest(Manifest(url: "http://127.0.0.1:1/a.msi"), "1.1.9", true));
        // 63 characters is one short of a full digest.
        Assert.False(UpdateChecker.IsValidManifest(Manifest(sha: Sha[..63]), "1.1.9", false));
        // Right length, but 'g' is not a hex digit.
        Assert.False(UpdateChecker.IsValidManifest(Manifest(sha: Sha[..63] + "g"), "1.1.9", false));
    }

    [Fact]
    public void Sha256_check_ignores_case_and_refuses_another_hash()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        const string abc = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
        // The constant is uppercase and the check is given the lowercase form, so the comparison
        // must ignore case.
        Assert.True(UpdateChecker.VerifySha256(path, abc.ToLowerInvariant()));
        Assert.False(UpdateChecker.VerifySha256(path, Sha));
    }

    [Fact]
    public void Api_base_is_the_override_else_the_organisation_address()
    {
        // With no override, the base comes from the subdomain; IsPaired depends on AgentUid, not
        // on the subdomain.
        Assert.Equal(new Uri("https://acme.example"), new AgentConfig { Subdomain = "acme" }.ApiBase());
        Assert.Equal(new Uri("http://127.0.0.1:5080/"),
            new AgentConfig { Subdomain = "acme", ApiBaseOverride = "http://127.0.0.1:5080/" }.ApiBase());
        Assert.False(new AgentConfig { Subdomain = "acme" }.IsPaired);
        Assert.True(new AgentConfig { Subdomain = "acme", AgentUid = "u1" }.IsPaired);
    }

    [Fact]
    public void Specs_hash_is_stable_and_changes_with_any_field()
    {
        MachineSpecs Specs() => new() { ComputerName = "PC-1", Os = "Windows 11", MacAddress = "AA:BB:CC:DD:EE:FF", Motherboard = "ASUS B550" };
        // Separate instances with equal fields must hash the same; changing a single field must
        // change the hash.
        Assert.Equal(Specs().ComputeHash(), Specs().ComputeHash());
        var changed = Specs();
        changed.Motherboard = "ASUS B650";
        Assert.NotEqual(Specs().ComputeHash(), changed.ComputeHash());
        Assert.True(new MachineSpecs().IsEmpty);
        Assert.False(Specs().IsEmpty);
    }
}
