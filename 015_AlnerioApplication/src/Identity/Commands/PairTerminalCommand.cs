using System.Text.Json.Serialization;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record PairTerminalCommand(
    Guid TenantId,
    string Pin,
    string TerminalName,
    Guid BranchId,
    Guid? BoundPrinterId,
    string? Kind = null) : IRequest<PairTerminalResponse>, IAnonymousRequest, IAuditableCommand, IAuditTenantOverride
{
    /// <summary>
    /// The request names its own shop, so the audit entry is written under that tenant.
    /// </summary>
    Guid? IAuditTenantOverride.AuditTenantId => TenantId;

    /// <summary>
    /// The caller's address, stamped by the pair-terminal endpoint. A property and not a constructor
    /// parameter, so it is not part of the body a caller sends.
    /// </summary>
    [JsonIgnore]
    public string? ClientIp { get; init; }
}

public class PairTerminalCommandHandler(
    ITerminalPairingPinService pinService,
    ITenantConnectionResolver connectionResolver,
    ITenantDbContextFactory dbFactory,
    IJwtTokenService jwtTokenService,
    IResourceCaps caps,
    ILogger<PairTerminalCommandHandler> logger) : IRequestHandler<PairTerminalCommand, PairTerminalResponse>
{
    /// <summary>How a pairing-pause notification is recognised (and collapsed to the newest one).</summary>
    public const string PairingNotificationSource = "pairing";

    public async Task<PairTerminalResponse> Handle(PairTerminalCommand request, CancellationToken ct)
    {
        logger.LogInformation(
            "Terminal pair attempt for tenant {TenantId}, name '{Name}'",
            request.TenantId, request.TerminalName);

        // Checked before anything else, so a blank name never costs a PIN attempt.
        if (string.IsNullOrWhiteSpace(request.TerminalName))
            throw new DomainException("TERMINAL_NAME_REQUIRED", "Terminal name is required.");

        var connectionString = await connectionResolver.ResolveAsync(request.TenantId, ct);
        // This context is not disposed here, unlike in the local pairing handler.
        var db = dbFactory.Create(connectionString);

        // A null kind defaults to a cash till, so only cash tills are held to the cap below.
        var kind = request.Kind ?? TerminalKinds.CashTill;
        if (!TerminalKinds.All.Contains(kind))
            throw new DomainException("TERMINAL_KIND_INVALID", "A till is a cash till or a print host.");

        // Only a cash till counts against the plan's till cap. Checked before the PIN is
        // tried, so a plan at its cap is refused without using up the code.
        if (kind == TerminalKinds.CashTill)
            await TerminalEnrollment.EnsureSlotAsync(caps, db, request.TenantId, ct);

        // Refuses a brute-force, and if the code is right it is consumed before this call returns.
        // If the create below fails, the code is put back.
        var pin = pinService.Attempt(request.TenantId, request.Pin, request.ClientIp);

        if (pin.Outcome == PairingPinOutcome.Paused)
        {
            // Only the attempt that starts the pause notifies the admins.
            if (pin.PauseStarted)
                await RingAdminsAsync(db, request.TenantId, pin.PausedFor, request.ClientIp, ct);

            // Rounds up and never shows less than one minute. For example, 61 seconds shows as 2
            // minutes and 5 seconds as 1.
            var minutes = Math.Max(1, (int)Math.Ceiling(pin.RetryAfterSeconds / 60d));
            // Machine-readable on top of the English sentence, so a client names what it knows about
            // rather than matching words: which lockout this is, and how long it is going to last.
            throw new DomainException(
                "PAIRING_PAUSED",
                $"Too many wrong pairing PINs. Pairing is paused for {minutes} minute(s).")
            {
                Details = new
                {
                    Minutes = minutes,
                    Scope = pin.PausedFor == PairingPauseScope.Tenant
                        ? "tenant"
                        : "client"
                }
            };
        }

        // Every outcome other than Granted or Paused gives the same error, so a caller cannot tell
        // a missing code from an expired or wrong one.
        if (pin.Outcome != PairingPinOutcome.Accepted)
            throw new DomainException("INVALID_PAIRING_PIN", "Pairing PIN is missing, expired, or does not match.");

        Terminal terminal;
        try
        {
            terminal = await TerminalEnrollment.CreateAsync(
                db, request.TenantId, request.BranchId, request.TerminalName,
                request.BoundPrinterId, id: null, ct, kind);
        }
        catch
        {
            // The till was not created: put the code back so it can still be used.
            pinService.Restore(request.TenantId, pin.Pin!);
            // The original exception still reaches the caller once the code has been put back.
            throw;
        }

        logger.LogInformation(
            "Terminal {TerminalId} paired with tenant {TenantId}", terminal.Id, request.TenantId);

        return TerminalEnrollment.Respond(terminal, jwtTokenService);
    }

    /// <summary>
    /// Notifies every active admin of the tenant that pairing has been paused.
    /// </summary>
    private async Task RingAdminsAsync(
        ITenantDbContext db, Guid tenantId, PairingPauseScope scope, string? clientIp, CancellationToken ct)
    {
        try
        {
            // Admins are found by the role named exactly "Admin"; several roles may carry that
            // name, so every matching id is collected.
            var adminRoles = await db.Roles
                .AsNoTracking()
                .Where(r => r.Name == "Admin")
                .Select(r => r.Id)
                .ToListAsync(ct);

            // With no admin role, the user query is skipped and nobody is notified.
            var admins = adminRoles.Count == 0
                ? []
                : await db.UserProfiles
                    .AsNoTracking()
                    .Where(u => u.IsActive && u.RoleId != null && adminRoles.Contains(u.RoleId.Value))
                    .Select(u => u.Id)
                    .ToListAsync(ct);

            // The attempt counts here, 10 for the whole shop and 5 for one client, are written
            // into the message and are not read from the PIN limits; only the pause length is.
            var message = scope == PairingPauseScope.Tenant
                ? LocalizedNotification.Encode("pairingPaused", new Dictionary<string, object?>
                {
                    ["attempts"] = 10,
                    ["minutes"] = (int)TerminalPairingPinLimits.PauseFor.TotalMinutes
                })
                : LocalizedNotification.Encode("pairingPausedForClient", new Dictionary<string, object?>
                {
                    ["attempts"] = 5,
                    ["minutes"] = (int)TerminalPairingPinLimits.PauseFor.TotalMinutes,
                    // names the client that was paused
                    ["clientIp"] = string.IsNullOrWhiteSpace(clientIp) ? string.Empty : clientIp.Trim()
                });

            foreach (var adminId in admins)
                db.Notifications.Add(Notification.Create(tenantId, adminId, message, "warning", PairingNotificationSource));

            // Saved even when the admin list is empty, in which case nothing is written.
            await db.SaveChangesAsync(ct);

            logger.LogWarning(
                "Pairing paused for tenant {TenantId} after repeated wrong PINs; {Count} admin(s) notified",
                tenantId, admins.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed notification must not change the answer to the pairing attempt.
            logger.LogWarning(ex, "Could not notify the admins that pairing paused for tenant {TenantId}", tenantId);
        }
    }
}
