/*
 * Reads the hardware signals that identify this computer: the motherboard, first disk and CPU
 * through WMI (Windows only; blank elsewhere) and the MAC of the first network adapter that is up
 * and not loopback. Nothing here throws: a signal that cannot be read is blank. The hashes are
 * salted per use, so the short id one feature keeps cannot be matched against another's.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Client;

/// <summary>This machine's hardware signals, as read.</summary>
public sealed record Fingerprint(string MotherboardSerial, string DiskSerial, string MacAddress, string CpuId);

public static class MachineFingerprint
{
    public static Fingerprint Collect()
        => new(Wmi("Win32_BaseBoard", "SerialNumber"), Wmi("Win32_DiskDrive", "SerialNumber"),
               Mac(), Wmi("Win32_Processor", "ProcessorId"));

    /// <summary>Salted SHA-256 of each signal, lower-case hex, in the order of the record.</summary>
    public static IReadOnlyList<string> Hashes(Fingerprint fingerprint, string salt)
        => new[] { fingerprint.MotherboardSerial, fingerprint.DiskSerial, fingerprint.MacAddress, fingerprint.CpuId }
            .Select(v => Hex(salt + "|" + (v ?? "").Trim().ToUpperInvariant()))
            .ToList();

    /// <summary>Twelve lower-case hex characters that stay the same while the hashes do.</summary>
    public static string ShortId(IReadOnlyList<string> hashes) => Hex(string.Join("|", hashes))[..12];

    private static string Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static string Mac()
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic?.GetPhysicalAddress().ToString() ?? "";
        }
        catch { return ""; }
    }

    private static string Wmi(string wmiClass, string property)
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var item in searcher.Get())
            {
                var value = item[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        catch { }
        return "";
    }
}
