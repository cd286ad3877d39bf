/*
 * Builds a device fingerprint from WMI hardware serials and the registry machine GUID, each hashed
 * and grouped by kind, plus a flag for virtualized or debugged hosts. ReadAsync runs the blocking
 * work on the thread pool. Read passes every value through Take, which drops placeholders and
 * removes duplicates per kind, and runs each WMI query through Query, which turns the caught
 * failures into an empty result.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace PrivoRix.Windows;

// Blank or placeholder serials are skipped; the VM hints below flag virtualized hosts.
public sealed class WmiDeviceFingerprintReader : IDeviceFingerprintReader
{
    /// <summary>
    /// Each hint is matched case-insensitively as a substring of the combined manufacturer, model
    /// and BIOS strings.
    /// </summary>
    private static readonly string[] VirtualHints =
    {
        "VMWARE", "VIRTUALBOX", "VBOX", "QEMU", "KVM", "XEN", "PARALLELS",
        "VIRTUAL MACHINE", "BOCHS", "HVM DOMU", "AMAZON EC2", "GOOGLE COMPUTE"
    };

    /// <summary>
    /// The token only cancels the task before Read starts, because Read itself never checks it.
    /// </summary>
    public Task<DeviceFingerprint> ReadAsync(CancellationToken ct) =>
        Task.Run(Read, ct);

    private DeviceFingerprint Read()
    {
        var found = new Dictionary<string, List<string>>();
        // A kind gets a list only when a non-placeholder value arrives, so kinds with no usable
        // value are absent from the result. Two disks with the same serial add one hash.
        void Take(string kind, string? text)
        {
            if (DeviceFingerprint.IsPlaceholder(text)) return;
            if (!found.TryGetValue(kind, out var list)) found[kind] = list = [];
            var hash = DeviceFingerprint.Hash(kind, text!);
            if (!list.Contains(hash)) list.Add(hash);
        }

        foreach (var item in Query("SELECT UUID FROM Win32_ComputerSystemProduct")) Take("board", item["UUID"] as string);
        foreach (var item in Query("SELECT SerialNumber FROM Win32_BaseBoard")) Take("baseboard", item["SerialNumber"] as string);
        foreach (var item in Query("SELECT SerialNumber FROM Win32_BIOS")) Take("bios", item["SerialNumber"] as string);
        foreach (var item in Query("SELECT SerialNumber, InterfaceType, MediaType FROM Win32_DiskDrive"))
        {
            // USB disks are skipped for the same reason as removable media.
            if (item["InterfaceType"] is "USB") continue;
            // A removable drive must not rename the machine.
            if ((item["MediaType"] as string)?.Contains("Removable", StringComparison.OrdinalIgnoreCase) is true) continue;
            Take("disk", item["SerialNumber"] as string);
        }
        Take("machine", MachineGuid());

        // Match hypervisor hints in the system model and BIOS strings.
        var model = string.Join(' ', Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem")
            .Select(r => $"{r["Manufacturer"]} {r["Model"]}"));
        var bios = string.Join(' ', Query("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS")
            .Select(r => $"{r["Manufacturer"]} {r["SMBIOSBIOSVersion"]}"));
        // A hint match or an attached debugger sets the flag, so a model string "QEMU Standard PC"
        // matches the QEMU hint.
        var suspicious = VirtualHints.Any(h =>
            model.Contains(h, StringComparison.OrdinalIgnoreCase) ||
            bios.Contains(h, StringComparison.OrdinalIgnoreCase)) ||
            Debugger.IsAttached;

        return new DeviceFingerprint(
            found.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value),
            suspicious);
    }

    private List<ManagementBaseObject> Query(string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2", wql);
            searcher.Options.Timeout = TimeSpan.FromSeconds(8); // a hung service must not block the read
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // A failed class just contributes no signal.
            return [];
        }
    }

    private static string? MachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads this key rather
            // than a redirected one.
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // A missing key or value also yields null, through the null-conditional access and the
            // as cast.
            return null;
        }
    }
}
