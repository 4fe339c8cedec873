/*
 * Creates a point-of-sale ticket and returns it as a TicketDto. It first resolves the department,
 * then the ticket type from that department, then loads the type's requirement policy, the
 * optional customer and the current drawer shift. Once all of that is in hand, it allocates a
 * number and saves. If the save hits a numbering collision, the handler detaches that attempt's
 * ticket and status rows, asks the allocator for a new number and tries again, up to three saves
 * in total. The created event is published only after a successful save, and a failure to publish
 * is logged without failing the request.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.POS;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public class CreateTicketCommandHandler : IRequestHandler<CreateTicketCommand, TicketDto>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    private readonly ITicketRepository _ticketRepository;
    private readonly ITicketNumberAllocator _allocator;
    private readonly IPublisher _publisher;
    private readonly TicketStatusInitializer _statusInitializer;
    private readonly TillWriteKeys _tillWriteKeys;
    private readonly ILogger<CreateTicketCommandHandler> _logger;

    public CreateTicketCommandHandler(
        ICurrentTenantService tenantService,
        ITenantDbContext db,
        ITicketRepository ticketRepository,
        ITicketNumberAllocator allocator,
        IPublisher publisher,
        TicketStatusInitializer statusInitializer,
        TillWriteKeys tillWriteKeys,
        ILogger<CreateTicketCommandHandler> logger)
    {
        _tenantService = tenantService;
        _db = db;
        _ticketRepository = ticketRepository;
        _allocator = allocator;
        _publisher = publisher;
        _statusInitializer = statusInitializer;
        _tillWriteKeys = tillWriteKeys;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: the department decides the ticket type, and the type decides the
    /// requirements (customer, address, schedule) frozen on the ticket.
    /// </summary>
    public async Task<TicketDto> Handle(CreateTicketCommand request, CancellationToken ct)
    {
        var department = await ResolveDepartmentAsync(request, ct);
        // The department must be resolved first because an explicitly requested department fixes
        // the type that this call returns.
        var resolvedTypeId = await ResolveTicketTypeIdAsync(request, department, ct);

        // The type decides the requirement snapshot frozen on the ticket; a missing or inactive
        // type fails before any number is taken.
        var policy = await _db.TicketTypes
            .AsNoTracking()
            .Where(tt => tt.Id == resolvedTypeId
                         && tt.TenantId == _tenantService.TenantId
                         && tt.IsActive)
            .Select(tt => new TicketTypePolicy(
                tt.Code,
                tt.RequiresCustomer,
                tt.RequiresAddress,
                tt.ScheduledAtMode == Domain.POS.Enums.ScheduledAtMode.Required))
            .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("TICKET_TYPE_NOT_FOUND", "The ticket type is missing or inactive.");
        // The required entity ids, like the policy, are loaded once outside the retry loop and
        // reused by each attempt's AssignType.
        var requiredEntityIds = await TicketTypeRequiredEntities.LoadIdsAsync(_db, resolvedTypeId, ct);

        // A supplied customer must exist; the requirement itself is checked against the ticket's
        // snapshot when it is sent or closed, not here.
        var linkedCustomer = request.CustomerId is { } customerId
            ? await TicketCustomerLink.ResolveAsync(_db, customerId, ct)
            : null;

        // Null when no drawer shift is open here, so the ticket carries no shift id.
        var drawer = await ShiftDrawers.ResolveForMoneyAsync(
            _db, _tenantService, request.BranchId, request.DrawerTerminalId, ct, drawerOptional: true);

        // With 3, attempts 0 and 1 can catch a collision and retry. On attempt 2 the filter check
        // 2 < 2 is false, so a third collision propagates to the caller.
        const int maxAttempts = 3;
        // The department's own numerator wins over the type's.
        var allocated = await _allocator.NextAsync(resolvedTypeId, department?.TicketNumeratorId, ct);
        for (int attempt = 0; ; attempt++)
        {
            // The ticket is rebuilt each pass because the previous instance was detached after a
            // collision.
            var ticket = Domain.POS.Aggregates.Ticket.CreateNumbered(
                _tenantService.TenantId,
                request.BranchId,
                allocated.Number,
                allocated.NumeratorId,
                allocated.PeriodKey,
                allocated.DisplayNumber,
                _tenantService.UserId,
                drawer.ShiftId);
            // The requirement flags are copied from the policy onto the ticket, so later checks
            // read the ticket and not the current type settings.
            ticket.AssignType(resolvedTypeId, policy.Code, policy.RequiresCustomer, policy.RequiresAddress,
                policy.RequiresScheduled, requiredEntityIds);
            if (department is not null)
                ticket.AssignDepartment(department.Id);

            // A linked customer takes precedence and receives the requested address through Apply.
            // Without a customer, a non-blank address is trimmed and stored, and a blank one is
            // ignored.
            if (linkedCustomer is not null)
                TicketCustomerLink.Apply(ticket, linkedCustomer, request.DeliveryAddress);
            else if (!string.IsNullOrWhiteSpace(request.DeliveryAddress))
                ticket.SetDeliveryAddress(request.DeliveryAddress.Trim());

            // The returned rows are kept so that a collision can detach exactly these rows before
            // the next attempt.
            var statusRows = await _statusInitializer.AddInitialValuesAsync(
                ticket.TenantId, ticket.Id, ticket.TicketTypeId, _tenantService.UserId, ticketIsNew: true, ct);

            _ticketRepository.Add(ticket);
            _tillWriteKeys.Claim(ticket.Id);

            try
            {
                // Publishing happens only after the save succeeds, so a retried attempt never
                // announces a ticket that was not stored.
                await _db.SaveChangesAsync(ct);
                await PublishCreatedAsync(ticket, ct);
                // The DTO is built from a fresh reload by id rather than from the in-memory ticket
                // instance.
                return await TicketOperations.ReloadAndMapAsync(_db, ticket.Id, ct);
            }
            catch (DbUpdateException ex) when (_allocator.IsNumberingCollision(ex) && attempt < maxAttempts - 1)
            {
                // Only this attempt's rows leave the tracker; other pending work stays.
                _statusInitializer.Detach(statusRows);
                // Once detached, the colliding ticket is no longer tracked, so the next
                // SaveChangesAsync does not try to insert it again.
                _db.Entry(ticket).State = EntityState.Detached;

                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Ticket number collision on {TicketNumber}, retrying (attempt {Attempt}/{Max})", allocated.DisplayNumber, attempt + 1, maxAttempts);
                allocated = await _allocator.RetryAsync(allocated, ct);
            }
        }
    }

    /// <summary>
    /// Any exception from the publisher is caught and logged here, so a ticket that is already
    /// stored is still returned to the caller.
    /// </summary>
    private async Task PublishCreatedAsync(Domain.POS.Aggregates.Ticket ticket, CancellationToken ct)
    {
        try
        {
            await _publisher.Publish(
                new TicketCreatedEvent(
                    ticket.Id,
                    ticket.TenantId,
                    ticket.BranchId,
                    _tenantService.UserId,
                    ticket.State,
                    ticket.Currency,
                    ticket.DepartmentId,
                    ticket.TicketTypeId,
                    false),
                ct);
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Rule engine event failed for TicketCreated {TicketId}, proceeding", ticket.Id);
        }
    }

    /// <summary>
    /// An explicitly requested department must pass EnsureMayUseAsync. Otherwise the tenant's first
    /// active default department is checked with EnsureMayUseDefaultAsync. If no default exists,
    /// the result is null and the ticket gets no department.
    /// </summary>
    private async Task<Alnerio.Domain.Settings.Entities.Department?> ResolveDepartmentAsync(CreateTicketCommand request, CancellationToken ct)
    {
        if (request.DepartmentId is { } requestedDept)
        {
            return await UserDepartmentAccess.EnsureMayUseAsync(
                _db, _tenantService.TenantId, _tenantService.UserId, requestedDept, ct);
        }

        // Projecting to Guid? makes an empty result come back as null instead of Guid.Empty.
        var defaultDept = await _db.Departments.AsNoTracking()
            .Where(d => d.TenantId == _tenantService.TenantId && d.IsDefault && d.IsActive)
            .Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct);

        return defaultDept is { } defId
            ? await UserDepartmentAccess.EnsureMayUseDefaultAsync(
                _db, _tenantService.TenantId, _tenantService.UserId, defId, ct)
            : null;
    }

    /// <summary>
    /// The order of precedence is: an explicitly requested department's type, then an explicit
    /// type, then the default department's type, then the tenant's default type. For example, with
    /// no DepartmentId, TicketTypeId X and a default department whose type is Y, the first branch
    /// is skipped and X is returned.
    /// </summary>
    private async Task<Guid> ResolveTicketTypeIdAsync(
        CreateTicketCommand request, Alnerio.Domain.Settings.Entities.Department? department, CancellationToken ct)
    {
        if (department is not null && request.DepartmentId is not null)
        {
            // Sending the same type id as the department's is accepted; only a different id
            // conflicts.
            if (request.TicketTypeId is { } supplied && supplied != department.TicketTypeId)
            {
                throw new DomainException(
                    "TICKET_TYPE_DEPARTMENT_CONFLICT",
                    "A department owns its ticket type; do not send a different one with it.");
            }

            return department.TicketTypeId;
        }

        if (request.TicketTypeId is { } explicitTypeId)
        {
            return explicitTypeId;
        }

        if (department is not null)
        {
            return department.TicketTypeId;
        }

        // A type returned by any branch is still checked for active status by the policy query in
        // Handle.
        var defaultTypeId = await _db.TicketTypes
            .Where(tt => tt.TenantId == _tenantService.TenantId && tt.IsDefault && tt.IsActive)
            .Select(tt => (Guid?)tt.Id)
            .FirstOrDefaultAsync(ct);

        return defaultTypeId
            ?? throw new DomainException("NO_DEFAULT_TICKET_TYPE", "No default ticket type is configured. Set one in settings.");
    }
}
