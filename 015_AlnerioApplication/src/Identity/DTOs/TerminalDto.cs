namespace Alnerio.Application.Identity.DTOs;

/// <param name="Kind">CashTill | Waiter (see <see cref="Alnerio.Domain.Entities.Terminal.Kind"/>).</param>
/// <param name="ForceFullscreen">On a kiosk, force every station window and dialog fullscreen (hides the desktop). Electron base flag.</param>
public record TerminalDto(
    Guid Id, Guid TenantId, Guid BranchId, string Name,
    Guid? BoundPrinterId, DateTime CreatedAt, DateTime? LastSeenAt, bool IsActive, string AppVersion,
    bool Online,
    bool HostConnected = false,              // a live host <-> this terminal MQTT path
    bool HasDrawer = true,                   // has a cash drawer (printer TillProfile.CashDrawer)
    Guid? DrawerTerminalId = null,           // the terminal physically hosting the shared printer/drawer
    string Kind = "CashTill",                // CashTill | Waiter
    bool ForceFullscreen = false);           // force fullscreen (kiosk); ignored by the admin Terminals screen

/// <summary>
/// Returned once, when a new device is paired; the terminal keeps RegistrationToken as its one-time
/// credential, since no other DTO in this file carries it. Terminal holds the same shape the device
/// list uses, so a freshly paired terminal can be shown without a second lookup, with Online and
/// LastSeenAt showing it as not yet connected.
/// </summary>
public record PairTerminalResponse(TerminalDto Terminal, string RegistrationToken);

/// <summary>Pairing info for a ALNERIO PC/LAN client.</summary>
public record TerminalPairingInfoDto(
    Guid TenantId,
    Guid BranchId,
    string Pin,
    int ValidSeconds,
    bool Paused = false,            // admin paused new terminal connections for this branch
    int PausedSeconds = 0,          // seconds remaining while paused (0 when not paused)
    int PausedClients = 0,          // terminals a pause would disconnect right now (0 when not paused)
    // The host PC's routable LAN IPv4s. A ready device-agent host pings
    // tcp://<addr>:47858 to discover this server, so the terminal launcher
    // needs them to feed END_LAN_HOSTS.
    IReadOnlyList<string>? LanAddresses = null);
