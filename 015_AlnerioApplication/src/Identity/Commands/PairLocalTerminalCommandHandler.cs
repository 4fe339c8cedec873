using System.Security.Cryptography;
using System.Text;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Pairs the till on the same machine as a one-shop server, from the machine
/// proving itself rather than from a PIN.
/// </summary>
public partial record PairLocalTerminalCommand : IRequest<PairTerminalResponse>,
    IAnonymousRequest, IAuditableCommand, IAuditTenantOverride
{
    /// <summary>
    /// Any text that trims and upper-cases to the same value derives the same till id, so
    /// differences in case or surrounding spaces still name one machine.
    /// </summary>
    public string MachineKey { get; init; } = string.Empty;

    public string? TerminalName { get; init; }

    // AuditTenantId (set by the handler once the shop is resolved, so the audit entry lands under
    // that tenant rather than none) is declared once, on the base declaration, kept out of JSON binding.
}

/// <summary>
/// Pairs the till on the server's own machine: the same machine always
/// derives the same Terminal id.
///
/// Pairing is refused while the till for this machine is still active.
/// A revoked till is never reused: its id is skipped and the next
/// generation is probed instead.
/// </summary>
public class PairLocalTerminalCommandHandler(
    ICatalogDbContext catalogDb,
    ITenantConnectionResolver connectionResolver,
    ITenantDbContextFactory dbFactory,
    IJwtTokenService jwtTokenService,
    IResourceCaps caps,
    ILogger<PairLocalTerminalCommandHandler> logger) : IRequestHandler<PairLocalTerminalCommand, PairTerminalResponse>
{
    /// <summary>Bound on the probe, so a pathological database cannot hang the call.</summary>
    private const int MaxGenerations = 1000;

    public async Task<PairTerminalResponse> Handle(PairLocalTerminalCommand request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.MachineKey))
            throw new ArgumentException("The endpoint must supply the machine key.", nameof(request));

        // Null means the server has no single shop and branch, and local pairing is then refused
        // outright.
        var context = await PairingContextResolver.ResolveAsync(catalogDb, connectionResolver, dbFactory, ct)
            ?? throw new DomainException(
                "PAIR_LOCAL_NO_CONTEXT",
                "This server has no single shop and branch to pair the till into. Pair it with the PIN instead.");

        // Audit the pairing under the shop it lands in.
        request.AuditTenantId = context.TenantId;

        var connectionString = await connectionResolver.ResolveAsync(context.TenantId, ct);
        await using var db = dbFactory.Create(connectionString);

        try
        {
            return await PairAsync(db, context, request, ct);
        }
        catch (DbUpdateException ex)
        {
            // Two pairings raced and filled the same slot between this
            // handler's read and its save. The retry runs on a fresh
            // connection and sees the other pairing.
            logger.LogInformation(ex, "Local till pairing collided with a concurrent pairing; retrying once");
            // The first context may still hold the failed insert, so the retry gets a context of
            // its own.
            await using var retryDb = dbFactory.Create(connectionString);
            try
            {
                return await PairAsync(retryDb, context, request, ct);
            }
            catch (DbUpdateException retryEx)
            {
                // The retry lost the race too: another till was paired under
                // the same name at the same moment.
                throw new DomainException(
                    "TERMINAL_NAME_TAKEN",
                    "Another till was paired under the same name at the same moment. Try again.", retryEx);
            }
        }
    }

    private async Task<PairTerminalResponse> PairAsync(
        ITenantDbContext db, PairingContextDto context, PairLocalTerminalCommand request, CancellationToken ct)
    {
        // Ids are probed in order from generation 0, so after k revocations the machine pairs
        // under generation k, and an active till at any earlier generation is found before a free
        // one.
        var generation = 0;
        while (generation < MaxGenerations)
        {
            var id = LocalTerminalId.For(context.TenantId, request.MachineKey, generation);

            var existing = await db.Terminals
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // An active till stops the probe at once, even if a later generation is free, so one
            // machine never holds two active tills.
            if (existing is { IsActive: true })
            {
                logger.LogWarning(
                    "Local pairing refused: this machine's till {TerminalId} is already paired and active", existing.Id);
                throw new DomainException(
                    "PAIR_LOCAL_ALREADY_PAIRED",
                    "This computer's till is already paired. Ask an admin to revoke it in Settings → Terminals (it then pairs itself again), or pair it with the PIN.")
                {
                    Details = new { existing.Name }
                };
            }

            // No row: enroll under this id. A revoked row is skipped and the
            // next generation is probed.
            if (existing is null)
            {
                await TerminalEnrollment.EnsureSlotAsync(caps, db, context.TenantId, ct);

                // With no name given, the machine key itself becomes the till's name.
                var requested = string.IsNullOrWhiteSpace(request.TerminalName)
                    ? request.MachineKey
                    : request.TerminalName;
                var name = await FreeNameAsync(db, context.TenantId, requested, ct);

                var terminal = await TerminalEnrollment.CreateAsync(
                    db, context.TenantId, context.BranchId, name, boundPrinterId: null,
                    id: id, ct);

                logger.LogInformation(
                    "Local till {TerminalId} paired from the server PC", terminal.Id);
                return TerminalEnrollment.Respond(terminal, jwtTokenService);
            }

            // Only a revoked row reaches here; its id stays taken and the next generation is
            // tried.
            generation++;
        }

        // Reached only after 1000 ids in a row all belonged to revoked tills.
        throw new InvalidOperationException("This machine's local till has been revoked too many times.");
    }

    /// <summary>
    /// The requested name, or the next free " 2", " 3" while it is held by an
    /// active till of the tenant.
    /// </summary>
    private static async Task<string> FreeNameAsync(
        ITenantDbContext db, Guid tenantId, string requested, CancellationToken ct)
    {
        // Names are capped at 100 characters; the comparison below is ordinal, so names differing
        // only in case count as different.
        var stem = Truncate(requested.Trim(), 100);
        // Only active tills hold a name, so a revoked till's name can be reused as is.
        var taken = new HashSet<string>(
            await db.Terminals
                .AsNoTracking()
                .Where(t => t.TenantId == tenantId && t.IsActive)
                .Select(t => t.Name)
                .ToListAsync(ct),
            StringComparer.Ordinal);

        if (!taken.Contains(stem)) return stem;

        for (var n = 2; ; n++)
        {
            var suffix = $" {n}";
            // The stem is cut so the suffix still fits in 100 characters, and trailing spaces left
            // by the cut are dropped. For a 100-character stem, " 2" is 2 long, giving 98
            // characters plus " 2".
            var candidate = Truncate(stem, 100 - suffix.Length).TrimEnd() + suffix;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];
}

/// <summary>
/// The id of the till paired on a machine. It is derived from the tenant,
/// the machine key and a generation through SHA-256, so the same inputs
/// always give the same id. The generation lets the pairing skip ids that
/// belong to revoked tills, see <see cref="PairLocalTerminalCommandHandler"/>.
/// </summary>
public static class LocalTerminalId
{
    public static Guid For(Guid tenantId, string machineKey, int generation)
    {
        var input = $"alnerio/local-terminal/v1|{tenantId:N}|{machineKey.Trim().ToUpperInvariant()}|{generation}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));

        // The first 16 of the 32 hash bytes become the Guid.
        var bytes = hash[..16];
        // Sets the version nibble to 8, the value RFC 9562 gives to custom UUIDs.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        // Sets the RFC 4122 variant bits (10xx) in byte 8.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);

        // Big-endian keeps the bytes in the order they appear in the hash, so the version and
        // variant bits land where the Guid's text form expects them.
        return new Guid(bytes, bigEndian: true);
    }
}
