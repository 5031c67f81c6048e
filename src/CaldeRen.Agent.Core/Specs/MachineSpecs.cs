using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace CaldeRen.Agent.Core.Specs;

/// <summary>Характеристики компʼютера, що надсилаються у звіті.</summary>
public sealed class MachineSpecs
{
    public string? ComputerName { get; set; }
    public string? Os { get; set; }
    public string? MacAddress { get; set; }
    public string? Motherboard { get; set; }

    /// <summary>Жодного поля не зібрано.</summary>
    [JsonIgnore]
    public bool IsEmpty => Fields().All(string.IsNullOrEmpty);

    /// <summary>SHA-256 (hex) полів у сталому порядку: однакові характеристики — однаковий хеш.</summary>
    public string ComputeHash()
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', Fields()))));

    private IEnumerable<string?> Fields() => [ComputerName, Os, MacAddress, Motherboard];
}
