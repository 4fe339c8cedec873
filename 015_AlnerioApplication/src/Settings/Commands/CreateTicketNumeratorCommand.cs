/*
 * Creates a ticket numerator for the current tenant. The command carries the name, prefix, pad
 * width and reset policy, and the handler passes them with the tenant id to the domain factory. It
 * then adds and saves the entity, logs its id and returns a DTO built from the new entity's
 * fields.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public record CreateTicketNumeratorCommand(
    string Name,
    string Prefix,
    int PadWidth,
    NumeratorResetPolicy ResetPolicy) : IRequest<TicketNumeratorDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface member, so the permission string is reachable only through
    /// IRequirePermission and not as a public property of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public class CreateTicketNumeratorCommandHandler
    : IRequestHandler<CreateTicketNumeratorCommand, TicketNumeratorDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly ILogger<CreateTicketNumeratorCommandHandler> logger;

    public CreateTicketNumeratorCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateTicketNumeratorCommandHandler> logger)
    {
        this.tenant = tenant;
        this.db = db;
        this.logger = logger;
    }

    public async Task<TicketNumeratorDto> Handle(
        CreateTicketNumeratorCommand request, CancellationToken ct)
    {
        // The tenant id comes from the injected tenant service, never from the request, so a
        // caller cannot pick another tenant.
        var numerator = Domain.Settings.Entities.TicketNumerator.Create(
            tenant.TenantId,
            request.Name,
            request.Prefix,
            request.PadWidth,
            request.ResetPolicy);

        db.TicketNumerators.Add(numerator);
        // If saving throws, nothing is logged and no DTO is returned.
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "Ticket numerator {NumeratorId} created for tenant {TenantId}",
            numerator.Id, tenant.TenantId);

        return new TicketNumeratorDto(
            numerator.Id,
            numerator.Name,
            numerator.SystemKey,
            numerator.Prefix,
            numerator.PadWidth,
            numerator.ResetPolicy,
            numerator.HasIssued,
            0,
            0,
            numerator.CreatedAt);
    }
}
