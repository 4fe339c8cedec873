/*
 * Maps host ids to canonical strings; a terminal host is one whose id parses as a Guid.
 */
using System;

namespace Alnerio.Devices.Abstractions;

public static class DeviceHostIds
{
    public const string Server = "server";

    public const string LegacyTerminal1 = "terminal-1";

    /// <summary>
    /// Null, whitespace or any casing of "server" (e.g. " SERVER ") yields Server; other ids come
    /// back trimmed.
    /// </summary>
    public static string ForPrinter(string? hostId) =>
        string.IsNullOrWhiteSpace(hostId) || string.Equals(hostId.Trim(), Server, StringComparison.OrdinalIgnoreCase)
            ? Server
            : hostId.Trim();

    public static bool IsTerminal(string hostId, out Guid terminalId) =>
        Guid.TryParse(hostId, out terminalId);

    public static string ForTerminal(Guid terminalId) => terminalId.ToString();
}
