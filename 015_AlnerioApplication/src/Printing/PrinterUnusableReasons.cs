namespace Alnerio.Application.Printing;

/// <summary>
/// Stable reasons a per-printer path refusal is transferable to another printer — connected but
/// unresolved, or resolved but vetoed — so the host clears its own row's flags rather than
/// clearing the shared device wholesale. Constants so the per-printer detail endpoint that mints
/// the reason strings and the host's transfer agent compare against one definition instead of
/// two copies that can drift.
/// </summary>
public static class PrinterUnusableReasons
{
    /// <summary>
    /// These are compared as text by both the detail endpoint and the host's transfer agent, so
    /// both must keep using these constants rather than their own copies.
    /// </summary>
    public const string NoTarget = "NoTarget";
    public const string NotDiscovered = "NotDiscovered";
    public const string NetworkShare = "NetworkShare";

    /// <summary>
    /// This host's device-host grant on the server was revoked. Connected over the device's own IPC
    /// until the host restarts and its authentication is rejected, where <see cref="NoTarget"/> would
    /// clear the shared connection out from under every printer it still reaches.
    /// </summary>
    public const string HostRevoked = "HostRevoked";
}
