using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CaldeRen.Agent.Core.Specs;

/// <summary>
/// Збір характеристик: імʼя, ОС і MAC з .NET, материнська плата з WMI. Each WMI query is guarded,
/// so a broken WMI (or none, away from Windows) empties only its own field.
/// </summary>
public sealed class SpecsCollector
{
    public MachineSpecs Collect() => new()
    {
        ComputerName = Environment.MachineName,
        Os = RuntimeInformation.OSDescription,
        MacAddress = GetMacAddress(),
        Motherboard = string.Join(' ', new[]
        {
            Wmi("Win32_BaseBoard", "Manufacturer"), Wmi("Win32_BaseBoard", "Product"),
        }.Where(v => !string.IsNullOrEmpty(v))) is { Length: > 0 } board ? board : null,
    };

    /// <summary>SHA-256 (hex) ідентифікаторів, що не змінюються: UUID системи, серійний номер плати, MAC.</summary>
    public string GetMachineFingerprint()
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|',
            Wmi("Win32_ComputerSystemProduct", "UUID"), Wmi("Win32_BaseBoard", "SerialNumber"),
            GetMacAddress()))));

    /// <summary>MAC першого робочого не-loopback інтерфейсу, як AA:BB:CC:DD:EE:FF.</summary>
    private static string? GetMacAddress()
    {
        try
        {
            var bytes = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(b => b.Length == 6);
            return bytes is null ? null : BitConverter.ToString(bytes).Replace('-', ':');
        }
        catch (NetworkInformationException) { return null; }
    }

    private static string? Wmi(string wmiClass, string property)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
                using (obj)
                    return obj[property]?.ToString()?.Trim();
        }
        catch (Exception) { /* пошкоджений WMI — поле лишається порожнім */ }
        return null;
    }
}
