namespace Alnerio.Application.Devices.Services;

/// <summary>
/// Closes the IPC connection of a device host whose access was just revoked.
/// </summary>
/// <remarks>
/// <para>
/// A host process keeps the session it authenticated until it disconnects, so revoking a device, or of its last printer, changes the
/// state of a process that is still running and still answering requests over the restricted pipe. Closing the connection forces the
/// host through its reconnect loop, and that handshake is where access is decided: it resolves the host by its key, re-checks that it
/// is still approved and active and still owns a live printer, and rebuilds role, tenant and branch from the revoker's own grant for
/// the token the host presents. Revocation therefore takes effect at the host's next connection rather than at its next heartbeat.
/// </para>
/// <para>
/// The section's <c>PipeSecurity.RevokeSameHost</c> call removes allow rules over the SIDs read from the live grants, so the host's
/// SID leaves the pipe ACL at the same moment the connection is closed, and a process that reconnects in the window between the two
/// cannot reach the pipe at all.
/// </para>
/// <para>
/// Kept free of the pipe types on purpose: this package references the application layer, so the host-side implementation lives in
/// the server composition package, which is the only place that holds both sides of the handshake.
/// </para>
/// </remarks>
public interface IDeviceHostRevoker
{
    /// <summary>
    /// Severs the IPC session the device host with <paramref name="hostId"/> holds within <paramref name="tenantId"/>.
    /// </summary>
    /// <param name="tenantId">The tenant the revoked device and its hosts belong to.</param>
    /// <param name="hostId">The device host to disconnect, identifying its process rather than its PC.</param>
    Task RevokeAsync(Guid tenantId, string hostId, CancellationToken ct);
}
