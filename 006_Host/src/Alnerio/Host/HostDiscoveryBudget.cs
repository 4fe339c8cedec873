using Alnerio.Devices.Abstractions;
using System.Text.Json;

namespace Alnerio.Host;

/// <summary>The size limit for an upload of discovered devices: at most 24 KiB per upload. Fitting decides which devices are uploaded this round and how many were dropped.</summary>
public static class HostDiscoveryBudget
{
    public const int MaxBytes = 24 * 1024;

    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    public static int SerializedBytes(IReadOnlyList<DiscoveredDevice> devices)
        => JsonSerializer.SerializeToUtf8Bytes(devices, Wire).Length;

    /// <summary>At most 24 KiB, best entries first: reachable printers that are not on a UNC path, then other non-UNC printers, UNC printers, bus devices and the rest; the original order within a rank. The ranks only decide who gets dropped.</summary>
    public static IReadOnlyList<DiscoveredDevice> Fit(
        IReadOnlyList<DiscoveredDevice> devices,
        out int dropped)
    {
        dropped = 0;
        // When everything fits, the same list is returned and dropped stays 0.
        if (SerializedBytes(devices) <= MaxBytes)
        {
            return devices;
        }

        var kept = new List<DiscoveredDevice>();
        var used = 2; // '[' ']'
        foreach (var device in devices
                     .Select((d, i) => (d, i))
                     .OrderBy(x => Rank(x.d))
                     .ThenBy(x => x.i)
                     .Select(x => x.d))
        {
            // Each entry is measured alone, plus its comma. The Web defaults write no indentation,
            // so the sum matches the array: entries of 100 and 50 bytes give 2 + 100 + 51 = 153.
            var entry = JsonSerializer.SerializeToUtf8Bytes(device, Wire).Length
                        + (kept.Count > 0 ? 1 : 0); // ','
            // An entry that is too large is skipped, but smaller entries after it may still fit,
            // so the result need not be a prefix of the ranked order.
            if (used + entry > MaxBytes)
            {
                dropped++;
                continue;
            }

            kept.Add(device);
            used += entry;
        }

        return kept;
    }

    private static int Rank(DiscoveredDevice device)
    {
        var printer = string.Equals(device.ProbedKind, "Printer", StringComparison.OrdinalIgnoreCase);
        var reachable = device.Hints != null
            && device.Hints.TryGetValue("reachable", out var value)
            && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        var unc = device.ConnectionTarget?.StartsWith(@"\\", StringComparison.Ordinal) == true;

        if (printer && reachable && !unc) return 0;
        if (printer && !unc) return 1;
        if (printer) return 2;
        // Bus devices rank 3, ahead of other non-printers at 4.
        if (device.Connection != DeviceConnectionKind.Bus) return 4;
        return 3;
    }
}
